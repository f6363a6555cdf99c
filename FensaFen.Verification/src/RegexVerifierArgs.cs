using System;
using System.Text.RegularExpressions;

namespace FensaFen.Verification {
  /// <summary>
  /// Encapsulates the arguments used to configure a RegexVerifier.
  /// </summary>
  [Serializable]
  public class RegexVerifierArgs : PropertyValueVerifierArgs {

    #region Initialization

    /// <summary>
    /// Initializes a new instance of the <see cref="RegexVerifierArgs"/> class.
    /// </summary>
    /// <param name="pType">Type of data to verify.  The type must have an associated property being verified.</param>
    /// <param name="pPropertyName">Name of the property to verify.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pDisplayName">Openly presentable string for the verifier.</param>
    /// <param name="pNamedRegexPattern">NamedRegexPattern instance that provides both the name and regular expression</param>
    public RegexVerifierArgs(Type pType, String pPropertyName, bool pIsRequired, String pDisplayName, NamedRegexPattern pNamedRegexPattern)
      : base(pType, pPropertyName, pIsRequired, pDisplayName) {
      mNamedRegexPattern = pNamedRegexPattern;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RegexVerifierArgs"/> class.
    /// </summary>
    /// <param name="pPropertyDescriptor">Describes the type and property to verify.  The type must have an associated property with the specified property name.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pDisplayName">Openly presentable string for the property</param>
    /// <param name="pNamedRegexPattern">NamedRegexPattern instance that provides both the name and regular expression</param>
    public RegexVerifierArgs(System.ComponentModel.PropertyDescriptor pPropertyDescriptor, bool pIsRequired, String pDisplayName, NamedRegexPattern pNamedRegexPattern)
      : base(pPropertyDescriptor, pIsRequired, pDisplayName) {
      mNamedRegexPattern = pNamedRegexPattern;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RegexVerifierArgs"/> class from a <see cref="RegexVerifierArgs" />
    /// object that describes the arguments to use.
    /// </summary>
    /// <param name="pArgs">Arguments to use.</param>
    public RegexVerifierArgs(RegexVerifierArgs pArgs)
      : base(pArgs) {
      // The pattern object is shared with the source args, not copied.
      this.mNamedRegexPattern = pArgs.mNamedRegexPattern;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RegexVerifierArgs"/> class 
    /// from a <see cref="VerifierElement" /> object that describes the arguments to use.
    /// </summary>
    /// <param name="pElement">Element to use.</param>
    public RegexVerifierArgs(VerifierElement pElement) : base(pElement) {
      string displayName = pElement.GetValue<string>("displayName");
      string pattern = pElement.GetValue<string>("pattern");
      // Both values come from the configuration element's displayName and pattern attributes.
      mNamedRegexPattern = new NamedRegexPattern(displayName, pattern);
    }

    #endregion Initialization

    #region  Properties

    /// <summary>
    /// Combination of the name and regular expression provided when the verifier was constructed.
    /// </summary>
    public NamedRegexPattern NamedRegexPattern {
      get { return this.mNamedRegexPattern; }
    }

    /// <summary>
    /// Provides the pattern's descriptive name.
    /// </summary>
    public string RegexDisplayName {
      get { return mNamedRegexPattern.DisplayName; }
    }

    /// <summary>
    /// Regular expression used to validate the proposed value.
    /// </summary>
    public Regex Regex {
      get { return mNamedRegexPattern.Regex; }
    }

    #endregion

    #region Private Variables

    private NamedRegexPattern mNamedRegexPattern;

    #endregion
  }
}
