using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value falls between 
  /// specified min/max decimal values, or outside of them exclusively;
  /// If minValue or maxValue are not specified, Decimal.MinValue or Decimal.MaxValue respectively are used.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, Inherited = false)]
  public class DecimalRangeVerifierAttribute : RangeVerifierAttribute {
    #region public properties

    /// <summary>
    /// The minimum value of the range defined by this verifier.
    /// Optional; defaults to Decimal.MinValue
    /// </summary>
    public Double MinValue {
      // The stored value is a Decimal, so reading goes decimal to double; an unset bound reads
      // back as Decimal.MinValue converted to double.
      get { return (double) (Decimal) (MinValueCore ?? Decimal.MinValue); }
      // Attribute arguments cannot be decimal constants, so a double is taken and converted;
      // values beyond the decimal range, NaN or infinity throw OverflowException.
      set { MinValueCore = (Decimal) value; }
    }

    /// <summary>
    /// The maximum value of the range defined by this verifier.
    /// Optional; defaults to Decimal.MaxValue
    /// </summary>
    public Double MaxValue {
      get { return (double) (Decimal) (MaxValueCore ?? Decimal.MaxValue); }
      set { MaxValueCore = (Decimal) value; }
    }
    #endregion public properties

    #region VerifierAttribute overrides

    /// <summary>
    /// Maps this attribute to the Verifier it represents
    /// </summary>
    protected override Verifier BuildVerifierCore(Type pApplicableType, String pPropertyName) {
      return BuildVerifierCore<DecimalRangeVerifier, Decimal>(pApplicableType, pPropertyName);
    }


    #endregion VerifierAttribute overrides
  }
}
