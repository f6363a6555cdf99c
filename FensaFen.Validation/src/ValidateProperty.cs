using System;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel.DataAnnotations;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// Data annotations attribute that runs the verifiers registered for one property of the
  /// declaring type, as if the value were about to be assigned to it.
  /// </summary>
  public class ValidateProperty : VerifierValidationAttribute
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
      // Success is reported as ValidationResult.Success, so callers see the standard data
      // annotations convention rather than the null out value.
      var success = IsValidCore(value, validationContext, out result);
      return (success ? ValidationResult.Success : result);
    }

    private bool IsValidCore(object value, ValidationContext validationContext, out ValidationResult validationResult) {
      validationResult = null;
      // The verifiers are looked up by member name, so a context with no member name fails rather
      // than checking nothing.
      if (String.IsNullOrEmpty(validationContext.MemberName)) {
        validationResult = new ValidationResult("No member name specified");
        return false;
      }

      // When the context carries no instance, a prototype of the object type stands in so the
      // verifiers still have a target to run against.
      var instance = validationContext.ObjectInstance ?? GetPrototype(validationContext.ObjectType);
      if (instance == null) {
        var msg = "Unable to create verifier for " + validationContext.ObjectType
          + ".  A empty public constructor is needed.";
        validationResult = new ValidationResult(msg);
        return false;
      }

      // Continue mode collects every error rather than stopping at the first one, so the joined
      // message lists them all.
      var verifierContext = new VerifierContext(VerifierErrorContinuationMode.Continue, PropertyCustomContext);
      var verifierResults = VerifierEngine.ExecuteBeforeSet(instance, validationContext.MemberName, value, verifierContext);
      if (!verifierResults.Ok) {
        // All error messages are joined with newlines into a single ValidationResult, because the
        // attribute can return only one result.
        var message = verifierResults.Errors.Select(r => r.Message).ToAggregateString(Environment.NewLine);
        validationResult = new ValidationResult(message);
        return false;
      }
      return true;
    }


  }
}
