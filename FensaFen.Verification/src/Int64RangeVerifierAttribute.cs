using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value falls between 
  /// specified min/max long values, or outside them exclusively;
  /// If minValue or maxValue are not specified, long.MinValue or long.MaxValue respectively are used.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, Inherited = false)]
  public class Int64RangeVerifierAttribute : RangeVerifierAttribute {
    /// <summary>
    /// The minimum value of the range defined by this verifier.
    /// Must be less than or equal to MaxValue.  Optional; defaults to long.MinValue
    /// </summary>
    public long MinValue {
      // An unset lower bound reads back as long.MinValue.
      get { return (long) (MinValueCore ?? long.MinValue); }
      set { MinValueCore = value; }
    }

    /// <summary>
    /// The maximum value of the range defined by this verifier.
    /// Must be greater than or equal to MinValue; Optional; defaults to long.MaxValue
    /// </summary>
    public long MaxValue {
      // An unset upper bound reads back as long.MaxValue.
      get { return (long) (MaxValueCore ?? long.MaxValue); }
      set { MaxValueCore = value; }
    }

    /// <summary>
    /// Maps this attribute to the Verifier it represents
    /// </summary>
    protected override Verifier BuildVerifierCore(Type pApplicableType, String pPropertyName) {
      // The long type argument has to match the boxed long values the setters store.
      return BuildVerifierCore<Int64RangeVerifier, long>(pApplicableType, pPropertyName);
    }
  }
}
