using System;
using System.ComponentModel;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value
  /// falls between specified min/max integer values, or exclusively outside them.
  /// All value comparisons override '>' '&lt;' '&gt;=' '&lt;=' '==' '!=' operators to use Value.CompareTo().
  /// If minValue or maxValue are not specified, int.MinValue or int.MaxValue respectively is used.
  /// </summary>
  public class Int32RangeVerifier : RangeVerifier<int> {
    /// <summary>
    /// Constructs a new instance with both min and max endpoints inclusive.
    /// </summary>
    /// <param name="pApplicableType">Type of the entity on which the verifier will be applied</param>
    /// <param name="pPropertyName">Name of the property that will be verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum value allowed</param>
    /// <param name="pMaxValue">Maximum value allowed</param>
    public Int32RangeVerifier(Type pApplicableType, String pPropertyName, Boolean pIsRequired, int? pMinValue, int? pMaxValue) :
      base(pApplicableType, pPropertyName, pIsRequired, pMinValue, true, pMaxValue, true) {
    }

    /// <summary>
    /// Constructs a new instance with both min and max endpoints inclusive.
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor for the property being verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum value allowed</param>
    /// <param name="pMaxValue">Maximum value allowed</param>
    public Int32RangeVerifier(PropertyDescriptor pDescriptor, Boolean pIsRequired, int? pMinValue, int? pMaxValue) :
      base(pDescriptor, pIsRequired, pMinValue, true, pMaxValue, true) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pApplicableType">Type of the entity on which the verifier will be applied</param>
    /// <param name="pPropertyName">Name of the property that will be verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum value allowed</param>
    /// <param name="pIncludeMinEndpoint">Whether or not the minimum value specified is an inclusive endpoint</param>
    /// <param name="pMaxValue">Maximum value allowed</param>
    /// <param name="pIncludeMaxEndpoint">Whether or not the maximum value specified is an inclusive endpoint</param>
    public Int32RangeVerifier(Type pApplicableType, String pPropertyName, Boolean pIsRequired, int? pMinValue, Boolean pIncludeMinEndpoint, int? pMaxValue, Boolean pIncludeMaxEndpoint) :
      base(pApplicableType, pPropertyName, pIsRequired, pMinValue, pIncludeMinEndpoint, pMaxValue, pIncludeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor for the property being verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum value allowed</param>
    /// <param name="pIncludeMinEndpoint">Whether or not the minimum value specified is an inclusive endpoint</param>
    /// <param name="pMaxValue">Maximum value allowed</param>
    /// <param name="pIncludeMaxEndpoint">Whether or not the maximum value specified is an inclusive endpoint</param>
    public Int32RangeVerifier(PropertyDescriptor pDescriptor, Boolean pIsRequired, int? pMinValue, Boolean pIncludeMinEndpoint, int? pMaxValue, Boolean pIncludeMaxEndpoint) :
      base(pDescriptor, pIsRequired, pMinValue, pIncludeMinEndpoint, pMaxValue, pIncludeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pArgs">Range verifier configuration args</param>
    public Int32RangeVerifier(RangeVerifierArgs<int> pArgs) : base(pArgs) {
    }
  }
}
