using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Base class for verifiers that work by looking at a specific property value from each item.
  /// </summary>
  public abstract class PropertyValueVerifier<T> : PropertyValueVerifier where T : class {
    /// <summary>
    /// Constructs an instance
    /// </summary>
    /// <param name="pArgs">Configuration args for this instance</param>
    protected PropertyValueVerifier(PropertyValueVerifierArgs<T> pArgs) : base(pArgs) {

    }

    /// <summary>
    /// Method you should override to verify condition of the verifier's test against the passed in item 
    /// in context of a DataOperationContext and the trigger context
    /// </summary>
    /// <param name="pItemToVerify">Object to verify</param>
    /// <param name="pTriggerContext">Context object for the trigger</param>
    /// <param name="pVerifierContext">Context object for verification</param>
    /// <returns>VerifierApplicability indicating whether or not the verifier is applicable to this case</returns>
    /// <exception cref="VerifierException">Thrown if the supplied parameter is not a valid instance of the strongly-typed generic class</exception>
    public override VerifierApplicability IsApplicable(object pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      // Null or an item of another type fails the cast and raises a VerifierException instead of
      // reaching the typed method.
      T typedItem = (pItemToVerify as T);
      if (typedItem == null) {
        throw BuildVerifierException("pItemToVerify is not of type " + typeof(T));
      }
      return IsApplicableTyped(typedItem, pTriggerContext, pVerifierContext);
    }

    /// <summary>
    /// Method you should override to verify the property value of the item
    /// </summary>
    /// <param name="pItemToVerify">Object to verify</param>
    /// <param name="pValueToVerify">Property value to verify</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierResult of whether or not the PropertyValue passes verification</returns>
    protected override VerifierResult VerifyValue(object pItemToVerify, object pValueToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      // Same guard as IsApplicable; it applies because the base class calls VerifyValue without
      // checking the type.
      T typedItem = (pItemToVerify as T);
      if (typedItem == null) {
        throw BuildVerifierException("pItemToVerify is not of type " + typeof(T));
      }

      return VerifyValueTyped(typedItem, pValueToVerify, pTriggerContext, pVerifierContext);
    }

    /// <summary>
    /// Invokes a virtual method to return whether or not a verifier
    /// is applicable.  The default implementation returns VerifierApplicability.Yes.
    /// Override this method to provide custom applicability conditions.
    /// </summary>
    /// <param name="pItemToVerify">Item to check applicability condition on</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierApplicability indicating whether or not the verifier is applicable to this case</returns>
    protected virtual VerifierApplicability IsApplicableTyped(T pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      return VerifierApplicability.Yes;
    }

    /// <summary>
    /// Method you should override to verify the property value of the item
    /// </summary>
    /// <param name="pItemToVerify">Object to verify</param>
    /// <param name="pValueToVerify">Property value to verify</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierResult of whether or not the PropertyValue passes verification</returns>
    protected abstract VerifierResult VerifyValueTyped(T pItemToVerify, Object pValueToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext);
    private VerifierException BuildVerifierException(String pMsg) {
      // The rule description is appended so the failing verifier can be identified.
      return new VerifierException(pMsg + " Verifier: " + Description);
    }
  }
}
