using System;
using System.Text.RegularExpressions;

namespace FensaFen.Verification {

  /// <summary>
  /// Regex pattern with a user-readable display name
  /// </summary>
  [Serializable]
  public class NamedRegexPattern {
    #region private data members

    private readonly String mDisplayName;
    private readonly Regex mRegex;

    #endregion

    #region public properties

    /// <summary>
    /// User-readable display name
    /// </summary>
    public String DisplayName => mDisplayName;

    /// <summary>
    /// Compiled regex
    /// </summary>
    public Regex Regex => mRegex;
    #endregion

    #region
    /// <summary>
    /// Creates a new instance
    /// </summary>
    /// <param name="pDisplayName">User readable display name</param>
    /// <param name="pPattern">Regex pattern</param>
    public NamedRegexPattern(String pDisplayName, String pPattern) {
      mDisplayName = pDisplayName;
      // The pattern is compiled here, so an invalid pattern throws ArgumentException on
      // construction.
      mRegex = new Regex(pPattern);
    }

    /// <summary>
    /// Creates a new instance
    /// </summary>
    /// <param name="pDisplayName">User readable display name</param>
    /// <param name="pRegex">Regex to use</param>
    public NamedRegexPattern(String pDisplayName, Regex pRegex) {
      mDisplayName = pDisplayName;
      // The Regex is stored as given; a null Regex is not rejected.
      mRegex = pRegex;
    }

    /// <summary>
    /// Pattern that matches US phone numbers in either form of 
    /// (ddd) ddd-dddd
    /// or 
    /// ddd-ddd-dddd, where the area code starts with 2-9 and '-' may also be '.'
    /// </summary>
    public static NamedRegexPattern USPhone = new NamedRegexPattern("US Phone number", @"^((\([2-9]\d{2}\) ?)|([2-9]\d{2}[-.]))\d{3}[-.]\d{4}$");

    /// <summary>
    /// Pattern that matches a social security number in the form [0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9][0-9][0-9]
    /// </summary>
    public static NamedRegexPattern SSN = new NamedRegexPattern("Social Security number", @"^\d{3}-\d{2}-\d{4}$");

    /// <summary>
    /// Pattern for email that allows for commonly occurring email characters. Requires a '.' followed by two to four letters at the end.
    /// </summary>
    public static NamedRegexPattern Email = new NamedRegexPattern("Email", @"\b[\w.%-]+@[\w.]+\.[a-zA-Z]{2,4}\b");
    #endregion
  }
}
