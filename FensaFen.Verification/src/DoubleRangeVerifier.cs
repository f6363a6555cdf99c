using System;
using System.ComponentModel;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value
  /// falls between specified min/max double values, or exclusively outside them.
  /// All value comparisons override '>' '&lt;' '&gt;=' '&lt;=' '==' '!=' operators to use Value.CompareTo().
  /// </summary>
  public class DoubleRangeVerifier : RangeVerifier<double> {
    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pApplicableType">Type of the entity on which the verifier will be applied</param>
    /// <param name="pPropertyName">Name of the property that will be verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum double value allowed</param>
    /// <param name="pIncludeMinEndpoint">Whether or not the minimum value specified is an inclusive endpoint</param>
    /// <param name="pMaxValue">Maximum double value allowed</param>
    /// <param name="pIncludeMaxEndpoint">Whether or not the maximum value specified is an inclusive endpoint</param>
    public DoubleRangeVerifier(Type pApplicableType, String pPropertyName, Boolean pIsRequired, double? pMinValue, Boolean pIncludeMinEndpoint, double? pMaxValue, Boolean pIncludeMaxEndpoint) :
      base(pApplicableType, pPropertyName, pIsRequired, pMinValue, pIncludeMinEndpoint, pMaxValue, pIncludeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor for the property being verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum double value allowed</param>
    /// <param name="pIncludeMinEndpoint">Whether or not the minimum value specified is an inclusive endpoint</param>
    /// <param name="pMaxValue">Maximum double value allowed</param>
    /// <param name="pIncludeMaxEndpoint">Whether or not the maximum value specified is an inclusive endpoint</param>
    public DoubleRangeVerifier(PropertyDescriptor pDescriptor, Boolean pIsRequired, double? pMinValue, Boolean pIncludeMinEndpoint, double? pMaxValue, Boolean pIncludeMaxEndpoint)
      : base(pDescriptor, pIsRequired, pMinValue, pIncludeMinEndpoint, pMaxValue, pIncludeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pArgs">Range verifier configuration args</param>
    public DoubleRangeVerifier(RangeVerifierArgs<double> pArgs) : base(pArgs) {
    }
  }
}
