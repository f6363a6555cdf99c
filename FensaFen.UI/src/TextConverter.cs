using System;
using System.ComponentModel;
using FensaFen.Util;

namespace FensaFen.UI
{

  /// <summary>
  /// Converter that validates that a textual value adheres to rules like maximum length.
  /// Inherits from <see cref="DataConverter"/>.
  /// </summary>
  [TypeConverter(typeof(ConverterTypeConverter))]
  public class TextConverter : DataConverter
  {
    private int mMaxLength;
    private bool mTrimWhitespace;
    private bool mParseEmptyStringAsNull;

    /// <summary>
    /// Maximum length of the string.
    /// </summary>
    [DefaultValue(0)]
    [Description("Maximum length of the string.")]
    public int MaxLength {
      get { return mMaxLength; }
      set {
        if(mMaxLength != value) {
          mMaxLength = value;
          OnPropertyChanged("MaxLength");
        }
      }
    }

    /// <summary>
    /// Determines whether or not to trim whitespace from the beginning and end of strings during parsing.
    /// </summary>
    [Description("Determines whether or not to trim whitespace from the beginning and end of strings during parsing.")]
    [DefaultValue(false)]
    public bool TrimWhitespace {
      get { return mTrimWhitespace; }
      set {
        if(mTrimWhitespace != value) {
          mTrimWhitespace = value;
          OnPropertyChanged("TrimWhitespace");
        }
      }
    }

    /// <summary>
    /// Determines whether or not to treat the empty string as a null value during parsing.
    /// </summary>
    [Description("Determines whether or not to treat the empty string as a null value during parsing.")]
    [DefaultValue(false)]
    public bool ParseEmptyStringAsNull {
      get { return mParseEmptyStringAsNull; }
      set {
        if(mParseEmptyStringAsNull != value) {
          mParseEmptyStringAsNull = value;
          OnPropertyChanged("ParseEmptyStringAsNull");
        }
      }
    }

    /// <summary>Constructs a new <see cref="TextConverter"/>.</summary>
    public TextConverter() : this(Editability.Optional) {}
    /// <summary>Constructs a new <see cref="TextConverter"/>.</summary>
    /// <param name="pMaxLength">The value of the <see cref="MaxLength"/> property.</param>
    public TextConverter(int pMaxLength) : this(Editability.Optional, pMaxLength) {}
    /// <summary>Constructs a new <see cref="TextConverter"/>.</summary>
    /// <param name="pEditability">The value of the <see cref="DataConverter.Editability"/> property.</param>
    public TextConverter(Editability pEditability) : this(pEditability, 0) {}
    /// <summary>Constructs a new <see cref="TextConverter"/>.</summary>
    /// <param name="pEditability">The value of the <see cref="DataConverter.Editability"/> property.</param>
    /// <param name="pMaxLength">The value of the <see cref="MaxLength"/> property.</param>
    public TextConverter(Editability pEditability, int pMaxLength) : base(typeof(string), pEditability) {
      mMaxLength = pMaxLength;
    }

    /// <summary>
    /// Overridden. Invoked by <tt>DataConverter.Parse</tt> to actually do the parsing.
    /// If necessary, converts the object parameter by appying ToString and/or Trim.
    /// <para>If DataType is defined as string, result value will be of type string.</para>
    /// <para>If DataType in not of type string, result will be of the DataType set in this converter.</para>
    /// </summary>
    /// <param name="pDesiredType">Type to convert to (typeof(string) in this converter).</param>
    /// <param name="pValue">Value to parse.</param>
    /// <returns>Incoming value parsed to the type specified by <paramref>pDesiredType</paramref>.</returns>
    protected override object ParseCore(Type pDesiredType, object pValue) {
      // Trimming happens before the base parse, and again afterwards, because the base class may
      // return a different string.
      if(TrimWhitespace && pValue is string)
        pValue = ((string)pValue).Trim();

      object lValue = base.ParseCore(pDesiredType, pValue);
      if(!(lValue is string)) {
        // A result that is not a string is returned unchanged unless string output was requested;
        // in that case it is turned into text so the trim and empty-string rules still apply.
        if(pDesiredType != typeof(string)) return lValue;
        lValue = lValue.ToString();
      }

      string lString = (string)lValue;
      if(TrimWhitespace) lString = lString.Trim();
      // This runs after trimming, so with both options on, an input of "   " becomes null.
      if(ParseEmptyStringAsNull && lString.Length == 0) lString = null;
      return lString;
    }

    /// <summary>
    /// Determines if the string length exceeds the MaxLength set for this converter.
    /// </summary>
    /// <param name="pValue">Value to validate.</param>
    protected override void ValidateCore(object pValue) {
      base.ValidateCore(pValue);
      String lString = pValue as String;
      // A MaxLength of 0 or less means there is no limit. The check applies only to string values,
      // so null always passes.
      if(this.MaxLength > 0 && lString != null && lString.Length > mMaxLength)
        throw new ConverterException(GrammarString.Format("Text length exceeds {0} {plural(character,{0})}", this.MaxLength));
    }

    /// <summary>
    /// Overridden. Initialize a <tt>TextConverter</tt> using a <tt>PropertyDescriptor</tt>.
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor to initialize this converter from.</param>
    public override void InitializeFrom(PropertyDescriptor pDescriptor) {
      base.InitializeFrom(pDescriptor);
      // This replaces any MaxLength set earlier with the one read from the descriptor.
      this.MaxLength = GetMaxTextLength(pDescriptor);
    }

    private static int GetMaxTextLength(PropertyDescriptor pDescriptor) {
      return ReflectionFns.GetMaxTextLength(pDescriptor);
    }

  }
}
