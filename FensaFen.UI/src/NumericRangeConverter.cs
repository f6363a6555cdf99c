using System;
using System.ComponentModel;
using FensaFen.Util;

namespace FensaFen.UI
{

  /// <summary>
  /// Extends the <see cref="NumericConverter"/> by adding maximum and/or minimum value checking.
  /// </summary>
  [TypeConverter(typeof(ConverterTypeConverter))]
  public class NumericRangeConverter : NumericConverter
  {
    private IComparable mMinValue = null;
    private IComparable mMaxValue = null;

    /// <summary>
    /// Minimum allowable value.
    /// </summary>
    [DefaultValue(null)]
    [TypeConverter(typeof(IComparableTypeConverter))]
    [Description("Minimum allowable value.")]
    public object MinValue {
      get { return mMinValue; }
      set {
        if(value == null)
          mMinValue = null;
        else {
          Type t = TypeFns.GetTypeUnderlyingNullableType(this.DataType);
          // The bound is converted to the underlying type so CompareTo sees matching types; a
          // double 5.7 set on an Int32 converter becomes 6 through Convert's rounding.
          mMinValue = (IComparable)Convert.ChangeType(value, t);
        }
        OnPropertyChanged("MinValue");
      }
    }

    /// <summary>
    /// Maximum allowable value.
    /// </summary>
    [DefaultValue(null)]
    [TypeConverter(typeof(IComparableTypeConverter))]
    [Description("Maximum allowable value.")]
    public object MaxValue {
      get { return mMaxValue; }
      set {
        if(value == null)
          mMaxValue = null;
        else {
          Type t = TypeFns.GetTypeUnderlyingNullableType(this.DataType);
          mMaxValue = (IComparable)Convert.ChangeType(value, t);
        }
        OnPropertyChanged("MaxValue");
      }
    }

    /// <summary>
    /// Constructor for <see cref="NumericRangeConverter"/> with the specified DataType.
    /// </summary>
    /// <param name="pDataType">The type this converter can parse/format.</param>
    public NumericRangeConverter(Type pDataType)
      : this(pDataType, Editability.Optional, null, null, null) { }

    /// <summary>
    /// Constructor for <see cref="NumericRangeConverter"/> with the specified Type and <see cref="Editability"/>.
    /// </summary>
    /// <param name="pDataType">The type this converter can parse/format.</param>
    /// <param name="pEditability"><see cref="Editability"/> to use for this converter.</param>
    public NumericRangeConverter(Type pDataType, Editability pEditability)
      : this(pDataType, pEditability, null, null, null) { }

    /// <summary>
    /// Constructor for <see cref="NumericRangeConverter"/> with the specified Type, <see cref="Editability"/>, format string,
    /// minimum and maximum values.
    /// </summary>
    /// <param name="pDataType">The type this converter can parse/format.  Must match the type of <paramref>pMinValue</paramref> and <paramref>pMaxValue</paramref>.</param>
    /// <param name="pEditability"><see cref="Editability"/> to use for this converter.</param>
    /// <param name="pFormat">Format string use to format the value.</param>
    /// <param name="pMinValue">Minimum allowable value.</param>
    /// <param name="pMaxValue">Maximum allowable value.</param>
    public NumericRangeConverter(Type pDataType, Editability pEditability, string pFormat, IComparable pMinValue, IComparable pMaxValue)
      : base(pDataType, pEditability, pFormat) {
      // IsInstanceOfType checks against DataType as given; with a Nullable DataType a boxed bound
      // passes, because boxing drops the Nullable wrapper.
      if(pMinValue != null && !pDataType.IsInstanceOfType(pMinValue))
        throw new ArgumentException("Value is not of the correct type", "pMinValue");
      if(pMaxValue != null && !pDataType.IsInstanceOfType(pMaxValue))
        throw new ArgumentException("Value is not of the correct type", "pMaxValue");
      // The order of the bounds is checked only here. Setting MinValue or MaxValue later through
      // the properties does not compare them with each other.
      if(pMinValue != null && pMaxValue != null && pMinValue.CompareTo(pMaxValue)>0)
        throw new ArgumentException("MinValue must be <= MaxValue");

      // A null format is replaced here, so the value can be formatted right away.
      if(pFormat == null)
        this.FormatString = GetDefaultFormat(pDataType);

      this.MinValue = pMinValue;
      this.MaxValue = pMaxValue;
    }

    /// <summary>
    /// Validates that the value is of the correct type and falls withing the range (<see cref="MinValue"/> to <see cref="MaxValue"/>) 
    /// defined for this converter.
    /// Throws a <see cref="ConverterException"/> if not.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If the value has already been parsed to the type returned by the <see cref="DataConverter.DataType"/> property then it simply
    /// comparse itself to the minimum and/or maximum value set in this converter.
    /// </para>
    /// <para>
    /// If the value is not of the desired type the value is parsed to the desired Type and then the same checks are made.
    /// </para>
    /// </remarks>
    /// <param name="pValue">Value to validate.</param>
    protected override void ValidateCore(object pValue) {
      base.ValidateCore(pValue);
      if(pValue is IComparable) {
        // Strings are IComparable too, so typed text reaches this point and is parsed before the
        // comparison. A nullable DataType never equals the runtime type of a boxed value, so such
        // values always take the parse route.
        IComparable lValue = (pValue.GetType() == this.DataType) ? (IComparable)pValue : (IComparable)this.ParseCore(this.DataType, pValue);
        // The bounds are inclusive: with MinValue 1 and MaxValue 10, both 1 and 10 pass and 11
        // fails.
        if(mMinValue != null && lValue.CompareTo(mMinValue) < 0)
          throw new ConverterException("Value must be greater than or equal to " + mMinValue, new object[]{ConverterCategory.BadData});
        if(mMaxValue != null && lValue.CompareTo(mMaxValue) > 0)
          throw new ConverterException("Value must be less than or equal to " + mMaxValue, new object[] { ConverterCategory.BadData });
      }
    }


    private class IComparableTypeConverter : TypeConverter {
      public override bool CanConvertFrom(ITypeDescriptorContext pContext, Type pSourceType) {
        if(pSourceType == typeof(string)) return true;
        return base.CanConvertFrom(pContext, pSourceType);
      }
      /// <summary>
      /// A null or empty string clears the bound; any other string is passed on unchanged and
      /// becomes the correct type only through the MinValue or MaxValue setter.
      /// </summary>
      public override object ConvertFrom(ITypeDescriptorContext pContext, System.Globalization.CultureInfo pCulture, object pValue) {
        if(pValue is string) {
          if(string.IsNullOrEmpty((string)pValue))
            return null;
          return pValue;
        }
        return base.ConvertFrom(pContext, pCulture, pValue);
      }
      public override object ConvertTo(ITypeDescriptorContext pContext, System.Globalization.CultureInfo pCulture, object pValue, Type pDestinationType) {
        if(pDestinationType == typeof(string) && pValue!=null)
          return pValue.ToString();
        return base.ConvertTo(pContext, pCulture, pValue, pDestinationType);
      }

    }
  }

}
