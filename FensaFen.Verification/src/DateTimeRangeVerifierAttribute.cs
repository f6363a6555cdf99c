using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value falls between 
  /// specified min/max DateTime values, or outside them exclusively.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, Inherited = false)]
  public class DateTimeRangeVerifierAttribute : RangeVerifierAttribute {
    #region Public methods

    /// <summary>
    /// The minimum value of the range defined by this verifier.
    /// An empty value sets DateTime.MinValue.
    /// </summary>
    public String MinValue {
      // A null MinValueCore reads back as null, not as DateTime.MinValue, so an unset attribute
      // property reports no limit.
      get {
        if (MinValueCore == null) return null;
        else return ((DateTime) MinValueCore).ToString();
      }
      set {

        // Null or empty text stores DateTime.MinValue rather than leaving the core value unset, so
        // the lower bound always becomes concrete once assigned.
        if (String.IsNullOrEmpty(value))
          MinValueCore = DateTime.MinValue;
        else {
          // Parsing uses the current culture; text that does not parse throws FormatException when
          // the attribute is read.
          MinValueCore = DateTime.Parse(value);
        }
      }
    }

    /// <summary>
    /// The maximum value of the range defined by this verifier.
    /// An empty value sets DateTime.MaxValue.
    /// </summary>
    public String MaxValue {
      get {
        if (MaxValueCore == null) return null;
        else return ((DateTime) MaxValueCore).ToString();
      }
      set {
        // Null or empty text stores DateTime.MaxValue, so assigning an empty string still produces
        // a concrete upper bound.
        if (String.IsNullOrEmpty(value))
          MaxValueCore = DateTime.MaxValue;
        else
        {
          // Culture-dependent parse, same as MinValue; bad text throws FormatException.
          MaxValueCore = DateTime.Parse(value);
        }
      }
    }
    #endregion Public methods

    #region VerifierAttribute overrides

    /// <summary>
    /// Maps this attribute to the Verifier it represents
    /// </summary>
    protected override Verifier BuildVerifierCore(Type pApplicableType, String pPropertyName) {
      return BuildVerifierCore<DateTimeRangeVerifier, DateTime>(pApplicableType, pPropertyName);
    }
    #endregion VerifierAttribute overrides
  }
}
