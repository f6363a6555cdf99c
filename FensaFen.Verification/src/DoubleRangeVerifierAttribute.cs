using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value falls between 
  /// specified min/max double values, or outside them exclusively.
  /// If minValue or maxValue are not specified, double.MinValue or double.MaxValue respectively are used.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, Inherited = false)]
  public class DoubleRangeVerifierAttribute : RangeVerifierAttribute {
    /// <summary>
    /// The minimum value of the range defined by this verifier.
    /// Must be less than or equal to MaxValue.  Optional; defaults to double.MinValue
    /// </summary>
    public double MinValue {
      // An unset bound reads as double.MinValue, the most negative finite double, not negative
      // infinity.
      get { return (double) (MinValueCore ?? double.MinValue); }
      set { MinValueCore = value; }
    }

    /// <summary>
    /// The maximum value of the range defined by this verifier.
    /// Must be greater than or equal to MinValue; Optional; defaults to double.MaxValue
    /// </summary>
    public double MaxValue {
      // An unset bound reads as double.MaxValue; positive infinity would fall outside it.
      get { return (double) (MaxValueCore ?? double.MaxValue); }
      set { MaxValueCore = value; }
    }

    /// <summary>
    /// Maps this attribute to the Verifier it represents
    /// </summary>
    protected override Verifier BuildVerifierCore(Type pApplicableType, String pPropertyName) {
      // The range is built from MinValueCore and MaxValueCore, which the typed properties above
      // fill.
      return BuildVerifierCore<DoubleRangeVerifier, double>(pApplicableType, pPropertyName);
    }
  }
}
