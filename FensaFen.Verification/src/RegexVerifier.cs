using System;
using System.Text.RegularExpressions;

namespace FensaFen.Verification {
  /// <summary>
  /// Represents a PropertyValueVerifier that ensures that a provided string matches a regular expression.
  /// </summary>
  public class RegexVerifier : PropertyValueVerifier {

    #region Properties

    /// <summary>
    /// Combination of the name and regular expression provided when the verifier was constructed.
    /// </summary>
    public NamedRegexPattern NamedRegexPattern {
      get { return TypedVerifierArgs.NamedRegexPattern; }
    }

    /// <summary>
    /// Text describing the validation rules of the verifier.
    /// </summary>
    public override string Description {
      get {
        // With no pattern name, the property's display name fills both slots of the generic "valid
        // pattern" message.
        if (String.IsNullOrEmpty(NamedRegexPattern.DisplayName)) {
          return String.Format(VerifierErrorsResource.VerifierValidPattern, this.DisplayName, this.DisplayName);
        } else {
          return String.Format(VerifierErrorsResource.VerifierValid, this.DisplayName, NamedRegexPattern.DisplayName);
        }
      }
    }

    /// <summary>
    /// Typed copy of the verifier's VerifierArgs property.
    /// </summary>
    public RegexVerifierArgs TypedVerifierArgs {
      get { return (RegexVerifierArgs)this.VerifierArgs; }
    }

    #endregion Properties

    #region Initialization

    /// <summary>
    /// Constructs an instance of a RegexVerifier.
    /// </summary>
    /// <param name="pType">Type of data to verify.  The value must have an associated property called handled by pPropertyName.</param>
    /// <param name="pPropertyName">Name of the property to verify.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pRegexPattern">NamedRegexPattern instance that provides both the name and regular expression.</param>
    public RegexVerifier(Type pType, String pPropertyName, bool pIsRequired, NamedRegexPattern pRegexPattern)
      : base(new RegexVerifierArgs(pType, pPropertyName, pIsRequired, null, pRegexPattern)) {
    }

    /// <summary>
    /// Constructs an instance of a RegexVerifier.
    /// </summary>
    /// <param name="pPropertyDescriptor">Describes the type and property to evaluate.  The value must have an associated property called handled by pPropertyName.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pRegexPattern">Regular expression used to validate a string value.</param>
    public RegexVerifier(System.ComponentModel.PropertyDescriptor pPropertyDescriptor, bool pIsRequired, NamedRegexPattern pRegexPattern)
      : base(new RegexVerifierArgs(pPropertyDescriptor, pIsRequired, null, pRegexPattern)) {
    }

    /// <summary>
    /// Constructs a new instance of a RegexVerifier using the parameters specified in the RegexVerifierArgs
    /// </summary>
    /// <param name="pArgs">Arguments used to configure a RegexVerifier.</param>
    public RegexVerifier(RegexVerifierArgs pArgs)
      : base(new RegexVerifierArgs(pArgs)) {
    }

    #endregion Initialization

    #region Evaluation

    /// <summary>
    /// Verifies the value being proposed for a property.
    /// </summary>
    /// <param name="pItemToVerify">Object containing the value to verify.</param>
    /// <param name="pValueToVerify">Value to verify.</param>
    /// <param name="pTriggerContext">Information about the context which caused the value verification.</param>
    /// <param name="pVerifierContext">Additional context information used for the verification operation.</param>
    /// <returns>Result of verifying the property value.</returns>
    protected override VerifierResult VerifyValue(object pItemToVerify, object pValueToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      String valueToVerify = pValueToVerify as string;

      // A null, non-string or whitespace-only value skips the regex and depends only on
      // IsRequired. Example: "  " passes when the value is not required.
      VerifierResult result = new VerifierResult(valueToVerify == null || valueToVerify.Trim() == String.Empty ?
        (TypedVerifierArgs.IsRequired ? VerifierResultCode.Error : VerifierResultCode.Ok) :
        NamedRegexPattern.Regex.IsMatch(valueToVerify) ? VerifierResultCode.Ok : VerifierResultCode.Error);

      return result;
    }

    #endregion Evaluation
  }
}
