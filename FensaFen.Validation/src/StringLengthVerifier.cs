using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using FensaFen.Core;
using FensaFen.Util;

namespace FensaFen.Validation {
  /// <summary>
  /// Provides validation of arbitrary given string lengths.  Note that 
  /// a <see cref="StringLengthVerifier"/> of length 0 to some positive integer
  /// includes null as a valid string length here.  This readily reflects
  /// the fact that if <see cref="StringLengthVerifier.TreatEmptyStringAsNull"/>=true, 
  /// then a string of length 0 may be represented as a null string.  Otherwise, 
  /// zero length strings will be valid as a zero length range.
  /// </summary>
  public class StringLengthVerifier : RangeVerifier<int> {

    /// <summary>
    /// Constructor accepting various combinations of arguments
    /// </summary>
    /// <param name="type"></param>
    /// <param name="propertyName"></param>
    /// <param name="isRequired"></param>
    /// <param name="minLength"></param>
    /// <param name="maxLength"></param>
    /// <param name="treatEmptyStringAsNull"></param>
    public StringLengthVerifier(Type type, string propertyName, bool isRequired, int? minLength, int? maxLength,       
      bool? treatEmptyStringAsNull = default(bool?))
      : base
      (
        new StringLengthVerifierArgs(type, propertyName, isRequired, null,
          minLength, maxLength,         
          treatEmptyStringAsNull)) {
    }

    /// <summary>
    /// Uses the args as given. The bounds are inclusive when they come from
    /// StringLengthVerifierArgs.
    /// </summary>
    public StringLengthVerifier(StringLengthVerifierArgs args)
      : base(args) {
    }


    public new StringLengthVerifierArgs TypedVerifierArgs {
      get { return (StringLengthVerifierArgs)VerifierArgs; }
    }

    /// <summary>
    /// Selects the message from the bounds that exist. If both are null, the first branch runs and
    /// the cast of the null MaxValue throws.
    /// </summary>
    protected override void OnVerifierEngineAttach() {

      if (MinValue == null) {
        ErrorMessageInfo.UpdateDefaults(VerifierErrorMessageManager.VerifierMaxStringLength, DisplayName, (Int32)MaxValue);
      }
      else if (MaxValue == null) {
        ErrorMessageInfo.UpdateDefaults(VerifierErrorMessageManager.VerifierMinStringLength, DisplayName, (Int32)MinValue);
      }
      else {
        ErrorMessageInfo.UpdateDefaults(VerifierErrorMessageManager.VerifierBetweenStringLength,
           DisplayName, MinValue.Value, MaxValue.Value);
      }
    }

    protected override VerifierResult VerifyValue(object pItemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      
      VerifierResult result;

      // This is a direct cast, so a non-string value throws.
      string testString = (string) valueToVerify;
      // Null counts as length 0. For example, null passes when minLength is 0 and fails when
      // minLength is 1.
      Int32 length = (testString == null) ? 0 : testString.Length;

      bool ok= true;
      if (MinValue != null) {
        // Both bounds are inclusive, so "abc" passes when min is 3 and max is 3.
        ok = (length >= MinValue.Value);
      }
      if (ok) {
        if (MaxValue != null) {
          ok = (length <= MaxValue.Value);
        }
      }
      if (ok) {
        result = new VerifierResult(VerifierResultCode.Ok);
      }
      else {
        result = new VerifierResult(VerifierResultCode.Error);
      }
      return result;
    }
  }
}
