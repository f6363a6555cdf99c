using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using FensaFen.Core;
using FensaFen.Core.Configuration;
using FensaFen.Util;

namespace FensaFen.Validation {
  /// <summary>
  /// Provides validation using the regular expression specified in the constructor.
  /// </summary>
  public class RegexVerifier : PropertyValueVerifier {

    /// <summary>
    /// Constructs an instance of this type using the name, pattern and default error
    /// parameters.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="propertyName"></param>
    /// <param name="isRequired"></param>
    /// <param name="regexPattern"></param>
    public RegexVerifier(Type type, string propertyName, bool isRequired,
      NamedRegexPattern regexPattern)
      :
      base (new RegexVerifierArgs(type, propertyName, isRequired, null, regexPattern, null)) {
             
    }

    /// <summary>
    /// Constructs an instance of this type using the name, pattern and error
    /// parameters provided.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="propertyName"></param>
    /// <param name="isRequired"></param>
    /// <param name="displayName"></param>
    /// <param name="regexPattern"></param>
    /// <param name="shouldTreatEmptyStringAsNull"></param>
    public RegexVerifier(Type type, string propertyName, bool isRequired, string displayName,
      NamedRegexPattern regexPattern, 
      bool? shouldTreatEmptyStringAsNull)    : base(
            new RegexVerifierArgs(type, propertyName, isRequired, displayName, regexPattern, shouldTreatEmptyStringAsNull)) {
    }

    /// <summary>
    /// Constructs an instance of this type using the name parameters
    /// provided in the <see cref="RegexVerifierArgs"/> instance.
    /// </summary>
    /// <param name="args"></param>
    public RegexVerifier(RegexVerifierArgs args) : base(args) {
    }
             
    /// <summary>
    /// Regular expression to use for pattern comparison
    /// </summary>
    public NamedRegexPattern NamedRegexPattern {
      get { return TypedVerifierArgs.NamedRegexPattern; }
    }

    /// <summary>
    /// Called whenever this instance is added to the verifier engine
    /// </summary>
    protected override void OnVerifierEngineAttach() {

      // A pattern without its own description uses the pattern message, filled with the property
      // display name in both slots.
      if (string.IsNullOrEmpty(NamedRegexPattern.DisplayName)) {
        ErrorMessageInfo.UpdateDefaults(VerifierErrorMessageManager.VerifierValidPattern, DisplayName, DisplayName);
      }
      else {
        // When the pattern has a description, the message names it, for example "Email".
        ErrorMessageInfo.UpdateDefaults(VerifierErrorMessageManager.VerifierValid, DisplayName, NamedRegexPattern.DisplayName);
      } 

    }

    /// <summary>
    /// Null, empty or whitespace-only text skips the pattern entirely. It fails only when the value
    /// is required, so optional blanks pass even if the pattern would reject them.
    /// </summary>
    protected override VerifierResult VerifyValue(object itemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      
      string stringVal = valueToVerify as string;

      // RegEx requires non-nullable string types.
      VerifierResultCode resultCode;
      if (stringVal == null || stringVal.Trim() == String.Empty) {
        if (TypedVerifierArgs.IsRequired) {
          resultCode = VerifierResultCode.Error;
        }
        else {
          resultCode = VerifierResultCode.Ok;
        }
      }
      else {
        // The match is unanchored unless the pattern itself anchors it. For example, the Email
        // pattern accepts text that only contains an address.
        var matched = NamedRegexPattern.Regex.IsMatch(stringVal);
        resultCode = matched ? VerifierResultCode.Ok : VerifierResultCode.Error;
      }
      return new VerifierResult(resultCode);

    }

    /// <summary>
    /// Hides the base property to return the regex-specific args.
    /// </summary>
    public new RegexVerifierArgs  TypedVerifierArgs {
      get { return (RegexVerifierArgs) VerifierArgs; }
    }
        
  }

  /// <summary>
  /// Parameter class for the <see cref="RegexVerifier"/>.
  /// </summary>
  [DataContract]
  public class RegexVerifierArgs : PropertyValueVerifierArgs {

    /// <summary>
    /// The pattern object is shared as given, and it is not copied.
    /// </summary>
    public RegexVerifierArgs(Type type, string propertyName, bool isRequired, string displayName,
       NamedRegexPattern namedRegexPattern, 
      bool? shouldTreatEmptyStringAsNull) : base(type, propertyName, isRequired, displayName, shouldTreatEmptyStringAsNull) {

      NamedRegexPattern = namedRegexPattern;
    }

    /// <summary>
    /// Copy ctor accepting an instance of this type.
    /// </summary>
    /// <param name="args"></param>
    public RegexVerifierArgs(RegexVerifierArgs args) : base(args) {
      
      NamedRegexPattern = args.NamedRegexPattern;
    }

    /// <summary>
    /// Configuration supplies both the pattern text and its description. Invalid pattern text
    /// throws here.
    /// </summary>
    public RegexVerifierArgs(VerifierElement element) : base(element) {
      var displayName = element.GetValue<string>("displayName");
      var pattern     = element.GetValue<string>("pattern");
      NamedRegexPattern = new NamedRegexPattern(displayName, pattern);
    }

    /// <summary>
    /// Set only in the constructors, so the pattern stays fixed for the life of the args.
    /// </summary>
    [DataMember] 
    public NamedRegexPattern NamedRegexPattern { get; private set; }

    public string RegexDisplayName {
      get { return NamedRegexPattern.DisplayName; }
    }

    public Regex Regex {
      get { return NamedRegexPattern.Regex; }
    }
  }
}
