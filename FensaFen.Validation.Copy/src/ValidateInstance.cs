/*
 * Adapts the verifier engine to DataAnnotations instance validation: it runs the object's
 * instance-level verifiers through the shared engine and folds any errors into one
 * ValidationResult.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// This ValidationAttribute can be used to control validation at the 
  /// instance level.
  /// </summary>
  public class ValidateInstance : VerifierValidationAttribute {
    
    protected override ValidationResult IsValid(object value, ValidationContext validationContext) {

      ValidationResult validationResult;
      var isValid = IsValidCore(value, validationContext, out validationResult);
      return isValid ? ValidationResult.Success : validationResult;
    }

    private bool IsValidCore(object value, ValidationContext validationContext, out ValidationResult validationResult) {
      validationResult = null;

      // Continue makes the engine run every selected verifier rather than stop at the first
      // failure, so all messages are gathered; the instance tag lets verifiers tell this call from
      // a property check.
      var customContext = new VerifierContext(VerifierErrorContinuationMode.Continue, InstanceCustomContext);
      // get all verifiers except - property verifiers and validation attribute dup verifiers
      var verifiers = from v in VerifierEngine.GetVerifiers(validationContext.ObjectType)
                      where IsValidInstanceVerifier(v)
                      select v;

      var results = VerifierEngine.Execute(value, verifiers, customContext);
      if (!results.Ok) {
        // Each error message goes on its own line, so failures A and B give A, a newline, then B.
        var errorMessage = results.Errors.Select(r => r.Message).ToAggregateString(Environment.NewLine);
        validationResult = new ValidationResult(errorMessage);
        return false;
      }
      return true;
    }

    private static bool IsValidInstanceVerifier(Verifier v) {
      if (v is PropertyValueVerifier) return false;
      if (v is ValidationAttributeVerifier) return false;
      return true;
    }
  }
}
