using System;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel.DataAnnotations;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// Data annotations attribute that validates a whole object with the type's instance-level
  /// verifiers only.
  /// </summary>
  public class ValidateInstance : VerifierValidationAttribute
  {
    /// <summary>
    /// Determines whether the specified instance is valid.
    /// </summary>
    /// <param name="value">The value of the specified validation object on which the <see cref="T:System.ComponentModel.DataAnnotations.ValidationAttribute"/> is declared.</param>
    /// <param name="validationContext">The <see cref="T:System.ComponentModel.DataAnnotations.ValidationContext"/> instance that provides context about the validation operation, such as the object and member being validated.</param>
    /// <returns>
    /// null if the <paramref name="value"/> is valid; otherwise, a list of <see cref="T:System.ComponentModel.DataAnnotations.ValidationResult"/> instances that contain information about the specific validation error(s).
    /// </returns>
    protected override ValidationResult IsValid(object value, ValidationContext validationContext) {
      ValidationResult result;
      var success = IsValidCore(value, validationContext, out result);
      return (success ? ValidationResult.Success : result);
    }

    private bool IsValidCore(object value, ValidationContext validationContext, out ValidationResult validationResult) {
      validationResult = null;

      // Continue mode lets every failing verifier add its message to the combined result.
      var verifierContext = new VerifierContext(VerifierErrorContinuationMode.Continue, InstanceCustomContext);
      // Property value verifiers and verifiers wrapping data annotations attributes are left out,
      // so checks that already run per property are not repeated here.
      var verifiers = VerifierEngine.GetVerifiers(validationContext.ObjectType).Where(v => IsValidInstanceVerifier(v));
      // The value under validation is the object itself, not a property value, so it is passed to
      // the verifiers directly.
      var verifierResults = VerifierEngine.Execute(value, verifiers, verifierContext);
      if (!verifierResults.Ok) {
        var message = verifierResults.Errors.Select(r => r.Message).ToAggregateString(Environment.NewLine);
        validationResult = new ValidationResult(message);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns false for verifier kinds that belong to property-level validation.
    /// </summary>
    private static bool IsValidInstanceVerifier(Verifier v) {
      if (v is PropertyValueVerifier) return false;
      if (v is ValidationAttributeVerifier) return false;
      return true;
    }
  }
}
