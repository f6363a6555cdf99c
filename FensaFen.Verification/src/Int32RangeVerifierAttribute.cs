using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value falls between 
  /// specified min/max integer values, or outside them exclusively.
  /// If minValue or maxValue are not specified, int.MinValue or int.MaxValue respectively are used.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, Inherited = false)]
  public class Int32RangeVerifierAttribute : RangeVerifierAttribute {
    /// <summary>
    /// The minimum value of the range defined by this verifier.
    /// Must be less than or equal to MaxValue.  Optional; defaults to int.MinValue
    /// </summary>
    public int MinValue {
      // An unset lower bound reads back as int.MinValue, so any int value passes it.
      get { return (int) (MinValueCore ?? int.MinValue); }
      set { MinValueCore = value; }
    }

    /// <summary>
    /// The maximum value of the range defined by this verifier.
    /// Must be greater than or equal to MinValue; Optional; defaults to int.MaxValue
    /// </summary>
    public int MaxValue {
      // An unset upper bound reads back as int.MaxValue.
      get { return (int) (MaxValueCore ?? int.MaxValue); }
      set { MaxValueCore = value; }
    }

    /// <summary>
    /// Maps this attribute to the Verifier it represents
    /// </summary>
    protected override Verifier BuildVerifierCore(Type pApplicableType, String pPropertyName) {
      // The generic helper is given the Int32 verifier type, which matches the int values stored
      // in the core properties.
      return BuildVerifierCore<Int32RangeVerifier, int>(pApplicableType, pPropertyName);
    }
  }
}
