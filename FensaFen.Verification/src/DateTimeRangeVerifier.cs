using System;
using System.ComponentModel;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value
  /// falls between specified min/max DateTime values, or exclusively outside them.
  /// All value comparisons override '>' '&lt;' '&gt;=' '&lt;=' '==' '!=' operators to use Value.CompareTo().
  /// </summary>
  public class DateTimeRangeVerifier : RangeVerifier<DateTime> {
    #region RangeVerifier<DateTime> overrides

    /// <summary>
    /// Returns a min date value error message without the user-defined
    /// limits due to design time visibility; e.g.
    /// not in Designer if defined in app.config.
    /// </summary>
    protected override String MinValueResource => VerifierErrorsResource.VerifierMinDate;
    /// <summary>
    /// Returns a max date value error message without the user-defined
    /// limits due to design time visibility; e.g.
    /// not in Designer if defined in app.config.
    /// </summary>
    protected override String MaxValueResource => VerifierErrorsResource.VerifierMaxDate;
    /// <summary>
    /// Returns a min date exclusive value error message
    /// without the user-defined limits due to design time visibility;
    /// e.g. not in Designer if defined in app.config.
    /// </summary>
    protected override String MinValueExclusiveResource => VerifierErrorsResource.VerifierMinDateExclusive;
    /// <summary>
    /// Returns a max date exclusive value error message
    /// without the user-defined limits due to design time visibility;
    /// e.g. not in Designer if defined in app.config.
    /// </summary>
    protected override String MaxValueExclusiveResource => VerifierErrorsResource.VerifierMaxDateExclusive;

    #endregion

    /// <summary>
    /// Constructs a new instance with inclusive min and max endpoints. 
    /// </summary>
    /// <param name="pApplicableType">Type of the entity on which the verifier will be applied</param>
    /// <param name="pPropertyName">Name of the property that will be verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum DateTime value allowed</param>
    /// <param name="pMaxValue">Maximum DateTime value allowed</param>
    public DateTimeRangeVerifier(Type pApplicableType, String pPropertyName, Boolean pIsRequired, DateTime? pMinValue, DateTime? pMaxValue) :
      base(pApplicableType, pPropertyName, pIsRequired, pMinValue, true, pMaxValue, true) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pApplicableType">Type of the entity on which the verifier will be applied</param>
    /// <param name="pPropertyName">Name of the property that will be verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum DateTime value allowed</param>
    /// <param name="pIncludeMinEndpoint">Whether or not the minimum value specified is an inclusive endpoint</param>
    /// <param name="pMaxValue">Maximum DateTime value allowed</param>
    /// <param name="pIncludeMaxEndpoint">Whether or not the maximum value specified is an inclusive endpoint</param>
    public DateTimeRangeVerifier(Type pApplicableType, String pPropertyName, Boolean pIsRequired, DateTime? pMinValue, Boolean pIncludeMinEndpoint, DateTime? pMaxValue, Boolean pIncludeMaxEndpoint) :
      base(pApplicableType, pPropertyName, pIsRequired, pMinValue, pIncludeMinEndpoint, pMaxValue, pIncludeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs a new instance with inclusive min and max endpoints. 
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor for the property being verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum DateTime value allowed</param>
    /// <param name="pMaxValue">Maximum DateTime value allowed</param>
    public DateTimeRangeVerifier(PropertyDescriptor pDescriptor, Boolean pIsRequired, DateTime? pMinValue, DateTime? pMaxValue) :
      base(pDescriptor, pIsRequired, pMinValue, true, pMaxValue, true) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor for the property being verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum DateTime value allowed</param>
    /// <param name="pIncludeMinEndpoint">Whether or not the minimum value specified is an inclusive endpoint</param>
    /// <param name="pMaxValue">Maximum DateTime value allowed</param>
    /// <param name="pIncludeMaxEndpoint">Whether or not the maximum value specified is an inclusive endpoint</param>
    public DateTimeRangeVerifier(PropertyDescriptor pDescriptor, Boolean pIsRequired, DateTime? pMinValue, Boolean pIncludeMinEndpoint, DateTime? pMaxValue, Boolean pIncludeMaxEndpoint) :
      base(pDescriptor, pIsRequired, pMinValue, pIncludeMinEndpoint, pMaxValue, pIncludeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pArgs">Range verifier configuration args</param>
    public DateTimeRangeVerifier(RangeVerifierArgs<DateTime> pArgs) : base(pArgs) {
    }
  }
}
