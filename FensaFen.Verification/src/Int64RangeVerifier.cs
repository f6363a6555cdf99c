using System;
using System.ComponentModel;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value
  /// falls between specified min/max long values, or exclusively outside them.
  /// All value comparisons override '>' '&lt;' '&gt;=' '&lt;=' '==' '!=' operators to use Value.CompareTo().
  /// If minValue or maxValue are not specified, long.MinValue or long.MaxValue respectively is used.
  /// </summary>
  public class Int64RangeVerifier : RangeVerifier<long> {
    /// <summary>
    /// Constructs a new instance. 
    /// If minValue or maxValue are not specified, long.MinValue or long.MaxValue respectively is used.
    /// </summary>
    /// <param name="pApplicableType">Type of the entity on which the verifier will be applied</param>
    /// <param name="pPropertyName">Name of the property that will be verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum long value allowed</param>
    /// <param name="pIncludeMinEndpoint">Whether or not the minimum value specified is an inclusive endpoint</param>
    /// <param name="pMaxValue">Maximum long value allowed</param>
    /// <param name="pIncludeMaxEndpoint">Whether or not the maximum value specified is an inclusive endpoint</param>
    public Int64RangeVerifier(Type pApplicableType, String pPropertyName, Boolean pIsRequired, long? pMinValue, Boolean pIncludeMinEndpoint, long? pMaxValue, Boolean pIncludeMaxEndpoint) :
      base(pApplicableType, pPropertyName, pIsRequired, pMinValue, pIncludeMinEndpoint, pMaxValue, pIncludeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// If minValue or maxValue are not specified, long.MinValue or long.MaxValue respectively is used.
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor for the property being verified</param>
    /// <param name="pIsRequired">Whether or not a null value is allowed</param>
    /// <param name="pMinValue">Minimum long value allowed</param>
    /// <param name="pIncludeMinEndpoint">Whether or not the minimum value specified is an inclusive endpoint</param>
    /// <param name="pMaxValue">Maximum long value allowed</param>
    /// <param name="pIncludeMaxEndpoint">Whether or not the maximum value specified is an inclusive endpoint</param>
    public Int64RangeVerifier(PropertyDescriptor pDescriptor, Boolean pIsRequired, long? pMinValue, Boolean pIncludeMinEndpoint, long? pMaxValue, Boolean pIncludeMaxEndpoint) :
      base(pDescriptor, pIsRequired, pMinValue, pIncludeMinEndpoint, pMaxValue, pIncludeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs a new instance. 
    /// </summary>
    /// <param name="pArgs">Range verifier configuration args</param>
    public Int64RangeVerifier(RangeVerifierArgs<long> pArgs) : base(pArgs) {

    }
  }
}
