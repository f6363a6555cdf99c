using System;
using System.ComponentModel;
namespace FensaFen.Validation {
  /// <summary>
  /// A verifier attribute used to determine if the proposed or current value of a property falls within a known range.
  /// The value is considered to be valid if the IComparer interface indicates that it 
  /// falls within the range between the <see cref="MinValueCore"/> and the <see cref="MaxValueCore"/>, inclusive.
  /// </summary>
  public abstract class RangeVerifierAttribute : PropertyValueVerifierAttribute {
    /// <summary>
    /// The Attribute used to identify a <see cref="Verifier" />, that either applies to a <see cref="Type" />,
    /// or a <see langword="property" />.
    /// </summary>
    protected RangeVerifierAttribute() { }

    /// <summary> This method is called when initializing a new RangeVerifierAttribute. </summary>
    /// <typeparam name="TVerifier">An actual type that must inherit from <see cref="RangeVerifier{T}" />.</typeparam>
    /// <typeparam name="TDataType">The type of data to which the verifier should apply.  The type must be a struct.</typeparam>
    /// <param name="applicableType">The target type.</param>
    /// <param name="propertyName">An optional property name. This is <c>null</c> if the attribute is being declared on the target type.</param>
    protected Verifier BuildVerifierCore<TVerifier, TDataType>(Type applicableType, string propertyName) where TDataType : struct {
      // Passing the nullable "ShouldTreatEmptyStringAsNull" lets an unset value fall back to
      // VerifierOptions. The casts require the stored min and max to be exactly TDataType or null.
      var args = new RangeVerifierArgs<TDataType>(applicableType, propertyName, IsRequired, DisplayName, (TDataType?)_minValue, IncludeMinEndpoint, (TDataType?)_maxValue, IncludeMaxEndpoint, GetShouldTreatEmptyStringAsNull());
      // The verifier type must have a public constructor that takes RangeVerifierArgs<TDataType>.
      return (Verifier)Activator.CreateInstance(typeof(TVerifier), args);
    }

    /// <summary>
    /// A boolean value indicating whether a value is required. RangeVerifiers default this to true.
    /// </summary>
    public override bool IsRequired {
      // If IsRequired was not set explicitly, the range is required exactly when a minimum was
      // given.
      get { return GetIsRequired() ?? _minValue != null; }
      set { base.IsRequired = value; }
    }

    /// <summary>
    /// A boolean value indicating whether the a value that is equal to the <see cref="MinValueCore" /> should be considered valid. Default is true. In other words, the range check is min-inclusive by default.
    /// </summary>
    public bool IncludeMinEndpoint {
      get {
        return _includeMinEndpoint;
      }
      set {
        _includeMinEndpoint = value;
      }
    }

    /// <summary>
    /// A boolean value indicating whether the a value that is equal to the <see cref="MaxValueCore" /> should be considered valid. Default is true. In other words, the range check is max-inclusive by default.
    /// </summary>
    public bool IncludeMaxEndpoint {
      get {
        return _includeMaxEndpoint;
      }
      set {
        _includeMaxEndpoint = value;
      }
    }

    /// <summary>Reserved for subclass use.</summary>
    /// <returns>Reserved for subclass use.</returns>
    public object GetMinValue() {
      return _minValue;
    }

    /// <summary>Reserved for subclass use.</summary>
    /// <returns>Reserved for subclass use.</returns>
    public object GetMaxValue() {
      return _maxValue;
    }

    /// <summary>Reserved for subclass use.</summary>
    protected object MinValueCore {
      get { return _minValue; }
      set { _minValue = value; }
    }

    /// <summary>Reserved for subclass use.</summary>
    protected object MaxValueCore {
      get { return _maxValue; }
      set { _maxValue = value; }
    }

    private bool _includeMinEndpoint = true;
    private bool _includeMaxEndpoint = true;
    private object _minValue;
    private object _maxValue;
  }

  /// <summary>
  /// An Attribute used to identify a <see cref="DateTimeRangeVerifier"/>.
  /// </summary>
  /// <remarks>
  /// This attribute identifies a range check between two <see cref="DateTime"/> values.
  /// </remarks>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
  public class DateTimeRangeVerifierAttribute : RangeVerifierAttribute {

    /// <summary>
    /// The Attribute used to identify a <see cref="Verifier" />, that either applies to a <see cref="Type" />,
    /// or a <see langword="public property" />.
    /// </summary>
    /// <remarks>
    /// This attribute identifies a range check between two <see cref="DateTime"/> values.
    /// </remarks>
    public DateTimeRangeVerifierAttribute() { }

    /// <summary>
    /// Build the Verifier.
    /// </summary>
    /// <param name="applicableType"></param>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    protected override Verifier BuildVerifierCore(Type applicableType, string propertyName) {
      return BuildVerifierCore<DateTimeRangeVerifier, DateTime>(applicableType, propertyName);
    }

    /// <summary>
    /// The minimum value of the range.  This attribute works specifically with DateTime values and hence the
    /// MinValue will be converted to a DateTime value.
    /// </summary>
    public string MinValue {
      get {
        // Uses the current culture's default format, so the text returned may differ from the text
        // that was assigned.
        return MinValueCore == null ? null : ((DateTime)MinValueCore).ToString();
      }
      set {
        if (String.IsNullOrEmpty(value)) {
          // An empty string still sets a bound, DateTime.MinValue, which also makes IsRequired
          // default to true.
          MinValueCore = DateTime.MinValue;
        } else {
          // Parsing uses the current culture, so the same attribute text can read differently on
          // machines with different locales.
          MinValueCore = DateTime.Parse(value);
        }
      }
    }

    /// <summary>
    /// The maximum value of the range.  This attribute works specifically with DateTime values and hence the
    /// MaxValue will be converted to a DateTime value.
    /// </summary>
    public string MaxValue {
      get {
        return MaxValueCore == null ? null : ((DateTime)MaxValueCore).ToString();
      }
      set {
        if (String.IsNullOrEmpty(value)) {
          // An empty string sets the bound to DateTime.MaxValue rather than leaving it unset.
          MaxValueCore = DateTime.MaxValue;
        } else {
          MaxValueCore = DateTime.Parse(value);
        }
      }
    }
  }

  /// <summary>A Verifier that validates whether a decimal property value falls within a specified range.</summary>
  public class DecimalRangeVerifier : RangeVerifier<decimal> {

    /// <summary>
    /// Constructs a new RangeVerifier and attaches to the given <see cref="RangeVerifierArgs"/> instance.
    /// </summary>
    /// <param name="args">The RangeVerifierArgs that the verifier will use as its primary configuration information resource.</param>
    public DecimalRangeVerifier(RangeVerifierArgs<decimal> args) : base(args) {
    }

    /// <summary>
    /// Constructs a new RangeVerifier from the specified inputs.
    /// </summary>
    /// <param name="applicableType">The type of object from which to obtain the property value.</param>
    /// <param name="propertyName">The name of the property that is the target of this verifier. This can be null, 
    /// indicating that the value to be tested is the proposed value.</param>
    /// <param name="isRequired">Whether a value is required.</param>
    /// <param name="minValue">The minimum value in the range.</param>
    /// <param name="includeMinEndpoint">Whether a value that is equal to the minimum value is considered to be valid or not.</param>
    /// <param name="maxValue">The maximm value in the range.</param>
    /// <param name="includeMaxEndpoint">Whether a value that is equal to the maximum value is considered to be valid or not.</param>
    public DecimalRangeVerifier(Type applicableType, string propertyName, bool isRequired, decimal? minValue, bool includeMinEndpoint, decimal? maxValue, bool includeMaxEndpoint)
      : base(applicableType, propertyName, isRequired, minValue, includeMinEndpoint, maxValue, includeMaxEndpoint) { }
  }

  /// <summary> An Attribute used to identify a <see cref="DecimalRangeVerifier"/>.</summary>
  /// <remarks>
  /// This attribute identifies a range check between two decimal values.
  /// </remarks>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
  public class DecimalRangeVerifierAttribute : RangeVerifierAttribute {
    /// <summary>
    /// The Attribute used to identify a DecimalRangeVerifier.
    /// </summary>
    public DecimalRangeVerifierAttribute() { }

    /// <summary>
    /// Build the Verifier.
    /// </summary>
    /// <param name="applicableType"></param>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    protected override Verifier BuildVerifierCore(Type applicableType, string propertyName) {
      return BuildVerifierCore<DecimalRangeVerifier, decimal>(applicableType, propertyName);
    }

    /// <summary>
    /// The minimum value of the range.  This attribute works specifically with decimal values and hence the
    /// MinValue will be converted to a decimal value.
    /// </summary>
    public double MinValue {
      // An unset bound reads as Decimal.MinValue, but it stays null in the args, so no bound is
      // applied.
      get { return (double)(decimal)(MinValueCore ?? Decimal.MinValue); }
      // The double-to-decimal cast can lose precision, and doubles outside the decimal range
      // throw.
      set { MinValueCore = (decimal)value; }
    }

    /// <summary>
    /// The maximum value of the range.  This attribute works specifically with decimal values and hence the
    /// MaxValue will be converted to a decimal value.
    /// </summary>
    public double MaxValue {
      get { return (double)(decimal)(MaxValueCore ?? Decimal.MaxValue); }
      set { MaxValueCore = (decimal)value; }
    }
  }
}
