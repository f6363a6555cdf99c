using System;
using System.ComponentModel;
using System.Globalization;
using FensaFen.Util;

namespace FensaFen.UI
{
  /// <summary>
  /// Converter for numeric data types.
  /// </summary>
  /// <remarks>
  /// <para>
  /// This converter can be used to parse and format all simple .Net numeric data types along with their Nullable
  /// equivalents.  The .Net numeric data types are Int16, Int32, Int64, Double, Float, Decimal and Byte along with their
  /// Nullable<Int16>, Nullable<Int32>, Nullable<Int64>, Nullable<Double>, Nullable<Float>, Nullable<Decimal> and Nullable<Byte>
  /// equivalents.
  /// </para>
  /// <para>
  /// During formatting the <see cref="FormatString"/> property is passed to the value's ToString method.  See the .Net
  /// documentation for the class for each desired numeric type to find out the valid format strings for that type.
  /// </para>
  /// <para>
  /// During parsing a value is parsed using the framework provided Parse methods of the underlying type.
  /// The first character of the format string selects the number style used (currency, hexadecimal or number);
  /// percent format strings cannot be parsed.
  /// </para>
  /// <para>
  /// Note that the DecimalConverter that is included with the .Net framework is a converter for the decimal
  /// data type.
  /// </para>
  /// </remarks>
  [TypeConverter(typeof(ConverterTypeConverter))]
  public class NumericConverter : DataConverter
  {
    private string mFormat = null;

    /// <summary>
    /// Format string used to format the number.
    /// </summary>
    [Description("Format string used to format the number.")]
    [DefaultValue("D")]
    public string FormatString {
      get { return mFormat; }
      set {
        if(mFormat != value) {
          mFormat = value;
          OnPropertyChanged("FormatString");
        }
      }
    }

    /// <summary>
    /// Constructs a <see cref="NumericConverter"/> object for the specified Type.
    /// </summary>
    /// <param name="pDataType">The type this converter can parse/format.</param>
    public NumericConverter(Type pDataType) : this(pDataType, Editability.Optional, GetDefaultFormat(pDataType)) { }

    /// <summary>
    /// Constructs a <see cref="NumericConverter"/> object for the Type and specified <see cref="Editability"/>.
    /// </summary>
    /// <param name="pDataType">The type this converter can parse/format.</param>
    /// <param name="pEditability"><see cref="Editability"/> to use for this converter.</param>
    public NumericConverter(Type pDataType, Editability pEditability) : this(pDataType, pEditability, GetDefaultFormat(pDataType)) { }

    /// <summary>
    /// Constructs a <see cref="NumericConverter"/> object for the Type and specified format string.
    /// </summary>
    /// <param name="pDataType">The type this converter can parse/format.</param>
    /// <param name="pFormat">Format string used to format the value.</param>
    public NumericConverter(Type pDataType, string pFormat) : this(pDataType, Editability.Optional, pFormat) { }

    /// <summary>
    /// Constructs a <see cref="NumericConverter"/> object for the specified Type, <see cref="Editability"/> and format string.
    /// </summary>
    /// <param name="pDataType">The type this converter can parse/format.</param>
    /// <param name="pEditability"><see cref="Editability"/> to use for this converter.</param>
    /// <param name="pFormat">Format string used to format the value.</param>
    public NumericConverter(Type pDataType, Editability pEditability, string pFormat) : base(pDataType, pEditability) {
      // The base constructor has already run by the time this check happens.
      if(pDataType == null) throw new ArgumentNullException("DataType may not be null");
      mFormat = pFormat;
    }

    /// <summary>
    /// Override to parse a value into a numeric data type.
    /// </summary>
    /// <param name="pDesiredType">DataType to parse incoming value to.</param>
    /// <param name="pValue">Value to parse.</param>
    /// <returns>Incoming value parsed to the type specified by <paramref>pDesiredType</paramref>.</returns>
    protected override object ParseCore(Type pDesiredType, object pValue) {
      // Values that are not strings, null-like values, and requests for a string result go to the
      // base parser. Only real text input is trimmed and parsed as a number here.
      if(pDesiredType == typeof(string) || !(pValue is string) || IsNull(pValue)) return base.ParseCore(pDesiredType, pValue);

      // The required-field check runs on the untrimmed input, before any parsing is tried.
      ValidateRequiredField(pValue);
      return Parse(((string)pValue).Trim(), mDataType, mFormat);
    }
    
    /// <summary>
    /// Override to format a numeric value to a string.  Note that value will be of the type specified by 
    /// <see cref="DataConverter.DataType"/> or, if that type is Nullable, of the underlying type.
    /// </summary>
    /// <param name="pDesiredType">DataType to be formatted.  Begins with <see cref="typeof(System.String)"/></param>
    /// <param name="pValue">Value to format.</param>
    /// <returns>Incoming value formatted to the type specified by <paramref>pDesiredType</paramref>.</returns>
    protected override object FormatCore(Type pDesiredType, object pValue) {
      // Only string output is handled here; every other target type, and any null value, is left
      // to the base class.
      if(pDesiredType != typeof(string) || IsNull(pValue)) return base.FormatCore(pDesiredType, pValue);

      return Format(pValue, mDataType, mFormat);
    }

    /// <summary>
    /// Override to initialize this converter from a the <see cref="PropertyDescriptor"/> specified
    /// by <paramref>pDescriptor</paramref>.
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor to initialize this converter from.</param>
    public override void InitializeFrom(PropertyDescriptor pDescriptor) {
      base.InitializeFrom(pDescriptor);
      // This replaces any FormatString set earlier with the default for the type taken from the
      // descriptor.
      this.FormatString = GetDefaultFormat(this.DataType);
    }


    #region Static parsing/formatting methods


    /// <summary>
    /// Parses a string <paramref>pValue</paramref> into the type specified by <paramref>pDataType</paramref>.
    /// The string is formatted according to the format string <paramref>pFormat</paramref>.
    /// </summary>
    /// <param name="pValue">Value to parse.</param>
    /// <param name="pDataType">The type of the value to return.</param>
    /// <param name="pFormat">Format string used to parse the incoming value.</param>
    /// <returns>Incoming value parsed to the type specified by <paramref>pDataType</paramref>.</returns>
    protected static object Parse(string pValue, Type pDataType, string pFormat) {
      // Only the first character of the format counts: "C2" gives Currency, "x8" gives HexNumber,
      // and anything else, including null or "", gives Number.
      NumberStyles lStyles = FormatStringToNumberStyle(pFormat);

      // The number style is worked out before this check, but a format starting with 'P' or 'p' is
      // refused here, before any type-specific Parse runs.
      if(pFormat != null && pFormat != String.Empty && Char.ToUpper(pFormat[0]) == 'P')
        throw new NotSupportedException(".NET cannot yet parse percent formats");

      // Nullable types are parsed as their underlying type, so int? uses Int32.Parse and the boxed
      // result is an int.
      Type valueType = TypeFns.GetTypeUnderlyingNullableType(pDataType);
      // These Parse overloads take no culture, so separators and currency symbols follow the
      // current thread culture.
      if(valueType == typeof(Int32))  return Int32.Parse(pValue, lStyles);
      if(valueType == typeof(Int16))  return Int16.Parse(pValue, lStyles);
      if(valueType == typeof(Int64))  return Int64.Parse(pValue, lStyles);
      if(valueType == typeof(Double)) return Double.Parse(pValue, lStyles);
      if(valueType == typeof(Single)) return Single.Parse(pValue, lStyles);
      if(valueType == typeof(Decimal)) return Decimal.Parse(pValue, lStyles);
      if(valueType == typeof(Byte))  return Byte.Parse(pValue, lStyles);
      // Only these seven numeric types are handled; any other DataType fails here with a
      // ConverterException naming the type as given, even if it is nullable.
      throw new ConverterException("Unknown datatype: {0}", new object[]{pDataType});   
    }

    /// <summary>
    /// Strips every '%' and all spaces, then divides by 100 only when a '%' was present: "12.5 %"
    /// gives 0.125, while "12.5" stays 12.5.
    /// </summary>
    private static object ParsePercent(string pValue) {
      bool lIsPercent = false;
      if(pValue.Contains("%")) {
        pValue = pValue.Replace("%", "");
        lIsPercent = true;
      }
      pValue = pValue.Replace(" ", "");

      double lValue = Double.Parse(pValue);
      lValue = lIsPercent ? lValue/100 : lValue;
      return lValue;
    }

    private static NumberStyles FormatStringToNumberStyle(string pFormat) {
      if(pFormat == null || pFormat == String.Empty) return NumberStyles.Number;

      switch (Char.ToUpper(pFormat[0])) {
        case 'C' :
          return NumberStyles.Currency;
        case 'X' :
          // HexNumber allows hex digits only, with no sign or "0x" prefix, so "FF" parses to 255
          // while "-FF" fails.
          return NumberStyles.HexNumber;
        default :
          return NumberStyles.Number;
      }
    }

    /// <summary>
    /// Formats a value as a string.
    /// </summary>
    /// <param name="pValue">Value to format.</param>
    /// <param name="pDataType">DataType of the incoming value.</param>
    /// <param name="pFormat">Format string used to format the incoming value.</param>
    /// <returns>Incoming value formatted as a string.</returns>
    protected static string Format(object pValue, Type pDataType, string pFormat) {
      Type valueType = TypeFns.GetTypeUnderlyingNullableType(pDataType);
      // A null value formats as the empty string, and this check comes before the type is
      // examined, so it never reaches the unknown-type exception.
      if(pValue == null) return String.Empty;
      // The value is unboxed by cast, so it must be exactly the underlying type; a boxed int given
      // for a Int64 DataType throws InvalidCastException.
      if(valueType == typeof(Int32))  return ((int)pValue).ToString(pFormat);
      if(valueType == typeof(Int16))  return ((short)pValue).ToString(pFormat);
      if(valueType == typeof(Int64))  return ((long)pValue).ToString(pFormat);
      if(valueType == typeof(Double)) return ((double)pValue).ToString(pFormat);
      if(valueType == typeof(Single)) return ((float)pValue).ToString(pFormat);
      if(valueType == typeof(Decimal)) return ((decimal)pValue).ToString(pFormat);
      if(valueType == typeof(Byte))  return ((byte)pValue).ToString(pFormat);
      throw new ConverterException("Unable to format datatype '{0}'", new object[]{valueType});
    }

    /// <summary>Returns the default format string based on the parameter type.</summary>
    /// <param name="pDataType">Type of the value this converter can parse/format.</param>
    /// <returns>Default format string.</returns>
    protected static string GetDefaultFormat(Type pDataType) {
      Type lType = TypeFns.GetTypeUnderlyingNullableType(pDataType);
      // float, double and decimal show decimal places, other data types do not
      if(lType == typeof(Single))  return "F";
      if(lType == typeof(Double))  return "F";
      if(lType == typeof(decimal))  return "F";
      return "D";
    }

    #endregion
  }

}
