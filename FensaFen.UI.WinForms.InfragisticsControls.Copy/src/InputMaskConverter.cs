using System;
using System.Globalization;
using Infragistics.Win.UltraWinMaskedEdit;
using FensaFen.UI;
using System.ComponentModel;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinEditors;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  /// <summary>
  /// <para>An <see cref="IDataConverter" /> able to convert strings into native
  /// data types.</para>
  /// </summary>
  [TypeConverter(typeof(ConverterTypeConverter))]
  public class InputMaskConverter : DataConverter {

    #region Constructors

    /// <summary>
    /// <para>Initializes a new instance of the <see cref="InputMaskConverter" />
    /// class.</para>
    /// </summary>
    /// <param name="pDataType">The <see cref="System.Type" /> of the
    /// data to be converted or formatted.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pDataType" /> is a null reference.</exception>
    public InputMaskConverter(Type pDataType) : this(pDataType, Editability.Default, GetDefaultFormat(pDataType), NumericType.Integer) {}
    /// <summary>
    /// <para>Initializes a new instance of the <see cref="InputMaskConverter" />
    /// class.</para>
    /// </summary>
    /// <param name="pDataType">The <see cref="System.Type" /> of the
    /// data to be converted or formatted.</param>
    /// <param name="pEditability">The <see cref="Editability" /> of the related
    /// property.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pDataType" /> is a null reference.</exception>
    public InputMaskConverter(Type pDataType, Editability pEditability) : this(pDataType, pEditability, GetDefaultFormat(pDataType), NumericType.Integer) {}
    /// <summary>
    /// <para>Initializes a new instance of the <see cref="InputMaskConverter" />
    /// class.</para>
    /// </summary>
    /// <param name="pDataType">The <see cref="System.Type" /> of the
    /// data to be converted or formatted.</param>
    /// <param name="pEditability">The <see cref="Editability" /> of the related
    /// property.</param>
    /// <param name="pInputMask">Input mask string used to format the number.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pDataType" /> is a null reference.</exception>
    public InputMaskConverter(Type pDataType, Editability pEditability, string pInputMask) : this(pDataType, pEditability, pInputMask, NumericType.Integer) {}
    /// <summary>
    /// <para>Initializes a new instance of the <see cref="InputMaskConverter" />
    /// class.</para>
    /// </summary>
    /// <param name="pDataType">The <see cref="System.Type" /> of the
    /// data to be converted or formatted.</param>    
    /// <param name="pInputMask">Input mask string used to format the number.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pDataType" /> is a null reference.</exception>
    public InputMaskConverter(Type pDataType, string pInputMask) : this(pDataType, Editability.Default, pInputMask, NumericType.Integer) {}
    /// <summary>
    /// <para>Initializes a new instance of the <see cref="InputMaskConverter" />
    /// class.</para>
    /// </summary>
    /// <param name="pDataType">The <see cref="System.Type" /> of the
    /// data to be converted or formatted.</param>
    /// <param name="pEditability">The <see cref="Editability" /> of the related
    /// property.</param>
    /// <param name="pInputMask">Input mask string used to format the number.</param>
    /// <param name="pNumericType">The numeric type</param>
    /// <exception cref="ArgumentNullException"><paramref name="pDataType" /> is a null reference.</exception>
    public InputMaskConverter(Type pDataType, Editability pEditability, string pInputMask, NumericType pNumericType) : base(pDataType, pEditability) {
      // The base constructor runs before this check, so the null check only adds an exception
      // after the base has seen the null type.
      if (pDataType == null) throw new ArgumentNullException("DataType may not be null");
      // A null or empty mask is stored as given; Format then passes it to ToString, which treats
      // it as the default format.
      mInputMask = pInputMask;
      mNumericType = pNumericType;
    }

    #endregion

    #region Public Properties

    private string mInputMask;
    /// <summary>
    /// <para>Format string used to format the number.</para>
    /// </summary>    
    [DefaultValue("D")]
    [Description("Format string used to format the number.")]
    public string InputMask {
      get { return mInputMask; }
      set {
        // Assigning the same value raises no PropertyChanged notification; the same holds for the
        // other properties here.
        if (mInputMask == value) return;
        mInputMask = value;
        OnPropertyChanged("InputMask");
      }
    }

    /// <summary>
    /// The field starts at IncludeLiterals while the DefaultValue attribute names Raw, so a
    /// designer may treat the starting value as non-default.
    /// </summary>
    private MaskMode mMaskDataMode = MaskMode.IncludeLiterals;
    [DefaultValue("Infragistics.Win.UltraWinMaskedEdit.MaskMode.Raw")]
    [Description("Gets or sets a value that determines how cell values for a column will be stored by the data source when data masking is enabled.")]
    public MaskMode MaskDataMode {
      get { return mMaskDataMode; }
      set {
        if (mMaskDataMode == value) return;
        mMaskDataMode = value;
        OnPropertyChanged("MaskDataMode");
      }
    }

    private MaskMode mMaskDisplayMode = MaskMode.IncludeLiterals;
    [DefaultValue("Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals")]
    [Description("Gets or sets a value that determines cell values will be displayed when the cells are not in edit mode and data masking is enabled.")]
    public MaskMode MaskDisplayMode {
      get { return mMaskDisplayMode; }
      set {
        if (mMaskDisplayMode == value) return;
        mMaskDisplayMode = value;
        OnPropertyChanged("MaskDisplayMode");
      }
    }

    private MaskMode mMaskClipMode = MaskMode.IncludeLiterals;
    [DefaultValue("Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals")]
    [Description("Gets or sets a value that determines how cell values for a column will be copied to the clipboard when data masking is in enabled.")]
    public MaskMode MaskClipMode {
      get { return mMaskClipMode; }
      set {
        if (mMaskClipMode == value) return;
        mMaskClipMode = value;
        OnPropertyChanged("MaskClipMode");
      }
    }

    private NumericType mNumericType;
    [DefaultValue("Infragistics.Win.UltraWinEditors.NumericType.Integer")]
    [Description("Numeric Type for a masked input numeric type editor.")]
    public NumericType NumericType {
      get { return mNumericType; }
      set {
        if (mNumericType == value) return;
        mNumericType = value;
        OnPropertyChanged("NumericType");
      }
    }

    #endregion

    #region ParseCore and FormatCore overrides

    protected override object ParseCore(System.Type pDesiredType, object pValue) {
      // String targets, non-string input and null-like values go to the base parser; only non-null
      // strings are parsed by mask type.
      if (pDesiredType == typeof(string) || !(pValue is string) || FensaFen.UI.DataConverter.IsNull(pValue)) return base.ParseCore(pDesiredType, pValue);

      // The required-field check runs before parsing, so a missing value for a required field is
      // reported before any format error.
      ValidateRequiredField(pValue);
      // Leading and trailing blanks are removed; for example, " 1,234 " parses to 1234 as an int.
      return Parse(((string) pValue).Trim(), mDataType, mInputMask);
    }

    protected override object FormatCore(System.Type pDesiredType, object pValue) {
      // Only string output uses the mask; other targets and null-like values are left to the base
      // formatter.
      if (pDesiredType != typeof(string) || FensaFen.UI.DataConverter.IsNull(pValue)) return base.FormatCore(pDesiredType, pValue);
      return Format(pValue, mDataType, mInputMask);
    }

    public override void InitializeFrom(PropertyDescriptor pDescriptor) {
      base.InitializeFrom(pDescriptor);
      // Re-initialising from a property descriptor overwrites any mask supplied to the constructor
      // with the default for the data type.
      InputMask = GetDefaultFormat(DataType);
    }

    #endregion

    #region Format/Parse static helper functions

    /// <summary>
    /// The mask argument is not consulted: parsing relies on NumberStyles.Number and the current
    /// culture, so thousands separators, signs and decimals are accepted.
    /// </summary>
    protected static object Parse(string pValue, Type pDataType, string pInputMask) {
      NumberStyles style = NumberStyles.Number;

      if (pDataType == typeof(int)) {
        // Integer parsing throws OverflowException when out of range; for example, "300" for a
        // byte, and FormatException when text does not match.
        return Int32.Parse(pValue, style);
      } else if (pDataType == typeof(byte)) {
        return Byte.Parse(pValue, style);
      } else if (pDataType == typeof(sbyte)) {
        return SByte.Parse(pValue, style);
      } else if (pDataType == typeof(short)) {
        return Int16.Parse(pValue, style);
      } else if (pDataType == typeof(long)) {
        return Int64.Parse(pValue, style);
      } else if (pDataType == typeof(double)) {
        // A dollar sign is stripped only for floating and decimal types; "$1,234.50" gives 1234.5,
        // while "$5" for an int fails.
        return Double.Parse(pValue.Replace("$", ""), style);
      } else if (pDataType == typeof(decimal)) {
        return Decimal.Parse(pValue.Replace("$", ""), style);
      } else if (pDataType == typeof(float)) {
        return Single.Parse(pValue.Replace("$", ""), style);        
      } else if (pDataType == typeof(DateTime)) {
        // Dates are parsed with the current culture rather than the mask.
        return DateTime.Parse(pValue);
      } else throw new ConverterException("Unknown datatype: {0}", pDataType);
    }

    /// <summary>
    /// Unboxing requires the value's runtime type to match the data type exactly; a boxed int
    /// formatted as long throws InvalidCastException.
    /// </summary>
    protected static string Format(object pValue, Type pDataType, string pInputMask) {
      if (pDataType == typeof(int)) {
        // The mask is a .NET format string; for example, 1234567 with "###,###,##0" gives
        // "1,234,567" under an English culture, and 0 gives "0".
        return ((int)pValue).ToString(pInputMask);
      } else if (pDataType == typeof(byte)) {
        return ((byte)pValue).ToString(pInputMask);
      } else if (pDataType == typeof(sbyte)) {
        return ((sbyte)pValue).ToString(pInputMask);
      } else if (pDataType == typeof(short)) {
        return ((short)pValue).ToString(pInputMask);
      } else if (pDataType == typeof(long)) {
        return ((long)pValue).ToString(pInputMask);
      } else if (pDataType == typeof(double)) {
        return ((double)pValue).ToString(pInputMask);
      } else if (pDataType == typeof(decimal)) {
        return ((decimal)pValue).ToString(pInputMask);
      } else if (pDataType == typeof(float)) {
        return ((float)pValue).ToString(pInputMask);
      } else if (pDataType == typeof(DateTime)) {
        // In DateTime format strings "mm" means minutes and "MM" means months, so the default
        // "MM/dd/yyyy" prints the month first.
        return ((DateTime)pValue).ToString(pInputMask);
      } else throw new ConverterException("Unable to format datatype '{0}'", pDataType);
    }

    /// <summary>
    /// Returns the mask used when none is supplied; unlisted types get an empty mask.
    /// </summary>
    protected static string GetDefaultFormat(Type pDataType) {

      if (pDataType == typeof(char)) {
        return "a";
      } else if (pDataType == typeof(System.Byte)) {
        return "##0";
      } else if (pDataType == typeof(System.SByte)) {
        return "##0";
      } else if (pDataType == typeof(System.Int16)) {
        return "#,##0";
      } else if (pDataType == typeof(System.Int32)) {
        return "###,###,##0";
      } else if (pDataType == typeof(System.Int64)) {
        return "###,###,###,###,###,##0";
      } else if (pDataType == typeof(System.Decimal)) {
        return "###,###,###,###,###,##0.####";
      } else if (pDataType == typeof(System.Double)) {
        return "###,###,###,###,###,##0.####";
      } else if (pDataType == typeof(System.Single)) {
        return "###,###,##0.##";
      } else if (pDataType == typeof(System.DateTime)) {        
        return "MM/dd/yyyy";
      } else if (pDataType == typeof(System.String)) {
        return "a";
      } else return "";
    }
    #endregion
  }//InputMaskConverter
}//Namespace
