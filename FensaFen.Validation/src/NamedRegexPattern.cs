using System.ComponentModel;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Util;
using System.Text.RegularExpressions;

namespace FensaFen.Validation {
  /// <summary>
  /// Simple type encapulsating combination of regular expression plus a descriptive display name.
  /// </summary>
  [DataContract]
  public class NamedRegexPattern {

    /// <summary>
    /// Keeps the description and the compiled pattern together, so messages can name the pattern's
    /// purpose.
    /// </summary>
    string _displayName;
    Regex  _regex;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="displayName">Description to explain the regular expression contents</param>
    /// <param name="pattern">Regular expression to use for validation</param>
    public NamedRegexPattern(string displayName, string pattern) {
      _displayName = displayName;
      // Compiles the pattern here, so an invalid pattern throws when the object is built, which
      // for attributes means when the verifier is created.
      _regex = new Regex(pattern);
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="displayName">Description to explain the regular expression contents</param>
    /// <param name="regex">Regular expression to use for validation</param>
    public NamedRegexPattern(string displayName, Regex regex) {
      _displayName = displayName;
      _regex = regex;
    }

    /// <summary>
    /// Display name for the regular expression provided.
    /// </summary>
    [DataMember]
    public string DisplayName {
      get { return _displayName; }
    }

    /// <summary>
    /// Regular expression to be used for string validation.
    /// </summary>
    [DataMember]
    public Regex Regex {
      get { return _regex; }
    }

    /// <summary>
    /// Validates US phone numbers.  Allows periods as well as hyphens to
    /// separate segments of phone number.
    /// </summary>
    public static NamedRegexPattern USPhone = new NamedRegexPattern(
      "US Phone number", @"^((\([2-9]\d{2}\) ?)|([2-9]\d{2}[-.]))\d{3}[-.]\d{4}$");

    /// <summary>
    /// Validates US Social Security numbers.
    /// </summary>
    public static NamedRegexPattern SSN = new NamedRegexPattern("Social Security number", @"^\d{3}-\d{2}-\d{4}$");

    /// <summary>
    /// Validates emails.
    /// </summary>
    public static NamedRegexPattern Email = new NamedRegexPattern("Email", @"\b[\w.%-]+@[\w.-]+\.[a-zA-Z]{2,4}\b");

  }
}
