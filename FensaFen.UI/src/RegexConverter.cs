using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace FensaFen.UI
{
  /// <summary>
  /// Converter that validates that a textual value can be matched by a given regular expression.
  /// Inherits from <see cref="TextConverter"/>.
  /// </summary>
  [TypeConverter(typeof(ConverterTypeConverter))]
  public class RegexConverter : TextConverter
  {
    private string mRegex = String.Empty;
    private RegexOptions mOptions;

    /// <summary>
    /// Regular expression to validate against.
    /// </summary>
    [DefaultValue("")]
    [Description("Regular expression to validate against.")]
    public string Regex {
      get { return mRegex; }
      set {
        if(mRegex != value) {
          mRegex = value;
          OnPropertyChanged("Regex");
        }
      }
    }

    /// <summary>
    /// Regular expression options.
    /// </summary>
    [Description("Regular expression options.")]
    [DefaultValue(RegexOptions.None)]
    public RegexOptions Options {
      get { return mOptions; }
      set {
        if(mOptions != value) {
          mOptions = value;
          OnPropertyChanged("Options");
        }
      }
    }

    /// <summary>Constructs a new <see cref="RegexConverter"/>.</summary>
    public RegexConverter() : this(Editability.Optional) {}
    /// <summary>Constructs a new <see cref="RegexConverter"/>.</summary>
    /// <param name="pEditability">The value of the <see cref="DataConverter.Editability"/> property.</param>
    public RegexConverter(Editability pEditability) : this(pEditability, "", RegexOptions.None) {}
    /// <summary>Constructs a new <see cref="RegexConverter"/>.</summary>
    /// <param name="pRegex">The value of the <see cref="Regex"/> property.</param>
    public RegexConverter(string pRegex)  : this(Editability.Optional, pRegex, RegexOptions.None) {}
    /// <summary>Constructs a new <see cref="RegexConverter"/>.</summary>
    /// <param name="pEditability">The value of the <see cref="DataConverter.Editability"/> property.</param>
    /// <param name="pRegex">The value of the <see cref="Regex"/> property.</param>
    public RegexConverter(Editability pEditability, string pRegex) : this(pEditability, pRegex, RegexOptions.None) { }
    /// <summary>Constructs a new <see cref="RegexConverter"/>.</summary>
    /// <param name="pEditability">The value of the <see cref="DataConverter.Editability"/> property.</param>
    /// <param name="pRegex">The value of the <see cref="Regex"/> property.</param>
    /// <param name="pOptions">The value of the <see cref="Options"/> property.</param>
    public RegexConverter(Editability pEditability, string pRegex, RegexOptions pOptions) : base(pEditability) {
      mRegex = pRegex;
      mOptions = pOptions;
    }

    /// <summary>
    /// Overridden. Validates the incoming object against this converter's regular expression.
    /// </summary>
    /// <param name="pValue">The value to validate.</param>
    protected override void ValidateCore(object pValue) {
      base.ValidateCore(pValue);

      // A null or empty pattern switches pattern checking off.
      if(pValue is string && mRegex != null && mRegex != String.Empty) {
        string lText = (string)pValue;
        // Empty text is never checked against the pattern; whether the field may be empty is left
        // to the base validation.
        if(lText.Length > 0 && !MatchesRegex(lText))
          throw new ConverterException(lText + " is not a valid value.");
      }
    }

    private bool MatchesRegex(string pText) {
      // Demands a match of full length, but Regex.Match returns the first match, which may start
      // past index 0. The pattern "b+" on "abb" finds "bb", length 2, which is not 3, so the text
      // fails.
      return System.Text.RegularExpressions.Regex.Match(pText, mRegex, mOptions).Length == pText.Length;
    }
  }
}
