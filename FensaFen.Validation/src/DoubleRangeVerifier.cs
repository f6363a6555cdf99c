/*
 * Specializes RangeVerifier for double values; both constructors pass their arguments unchanged to
 * the base, either as separate bound and endpoint settings or as a prebuilt
 * RangeVerifierArgs<double>.
 */
using System;

namespace FensaFen.Validation {
  /// <summary>
  /// Evaluates a double value.
  /// </summary>
  public class DoubleRangeVerifier : RangeVerifier<double> {

    public DoubleRangeVerifier(Type applicableType, string propertyName, bool isRequired, double? minValue, bool includeMinEndpoint, double? maxValue, bool includeMaxEndpoint) :
      base(applicableType, propertyName, isRequired, minValue, includeMinEndpoint, maxValue, includeMaxEndpoint) {
    }
    public DoubleRangeVerifier(RangeVerifierArgs<double> args) : base(args) { }

  }
}
