/*
 * Validates a proposed property value through the verifier engine before it is assigned, for use
 * as a DataAnnotations attribute. It needs the member name from the context and uses the real
 * object when there is one, or else a cached default-constructed prototype of the type. Error
 * messages are joined into one ValidationResult.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// This ValidationAttribute can be used to control validation at the individual 
  /// property level. 
  /// </summary>
  public class ValidateProperty : VerifierValidationAttribute {
  
    
    protected override ValidationResult IsValid(object value, ValidationContext validationContext) {
    
      ValidationResult validationResult;
      var isValid = IsValidCore(value, validationContext, out validationResult);
      return isValid ? ValidationResult.Success : validationResult;
    }

    private bool IsValidCore(object value, ValidationContext validationContext, out ValidationResult validationResult) {
      validationResult = null;
      // Without a member name the engine cannot know which property's before-set verifiers to run,
      // so validation fails at once.
      if (String.IsNullOrEmpty(validationContext.MemberName)) {
        validationResult = new ValidationResult("No member name specified");
        return false;
      }

      // will be null when metadata is used.
      var instance = validationContext.ObjectInstance;
      if (instance == null) {
        // if we don't have an instance then create a 
        // "prototype" to evaluate.
        instance = GetPrototype(validationContext.ObjectType);
        // A null here means the type could not be default-constructed.
        if (instance == null) {
          var msg = "Unable to create verifier for " + validationContext.ObjectType + ".  A empty public constructor is needed.";
          validationResult = new ValidationResult(msg);
          return false;
        }
      }
      var customContext = new VerifierContext(VerifierErrorContinuationMode.Continue, PropertyCustomContext);
      // The value is checked against the instance as it stands, before any assignment; a prototype
      // is shared across all calls for its type.
      var results = VerifierEngine.ExecuteBeforeSet(instance, validationContext.MemberName, value, customContext);
      if (!results.Ok) {
        var errorMessage = results.Errors.Select(r => r.Message).ToAggregateString(Environment.NewLine);
        validationResult = new ValidationResult(errorMessage);
        return false;
      }
      return true;
    }


  }
}
