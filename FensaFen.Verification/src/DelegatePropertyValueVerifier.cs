using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Specialized property value verifier that employs a delegate to perform value verification.
  /// </summary>
  /// <typeparam name="T">Entity type to constrain this verifier to</typeparam>
  public class DelegatePropertyValueVerifier<T> : PropertyValueVerifier<T> where T : class {
    /// <summary>
    /// Strongly-type args property for this instance
    /// </summary>
    public DelegatePropertyValueVerifierArgs<T> TypedVerifierArgs => (DelegatePropertyValueVerifierArgs<T>) VerifierArgs;

    /// <summary>
    /// Returns a description of the rule that is being verified
    /// </summary>
    public override String Description => TypedVerifierArgs.Description;

    /// <summary>
    /// Contructs a new instance
    /// </summary>
    /// <param name="pDescription">Description of the rule that will be verified</param>
    /// <param name="pPropertyName">Name of the property to be verified</param>
    /// <param name="pIsRequired">Whether or not a non-null value is required</param>
    /// <param name="pVerifierCondition">Event handler that will perform the verification</param>
    public DelegatePropertyValueVerifier(String pDescription, String pPropertyName, Boolean pIsRequired,
      ValueVerifierCondition<T> pVerifierCondition) : this(
      new DelegatePropertyValueVerifierArgs<T>(pDescription, pPropertyName, pIsRequired, null, null,
        pVerifierCondition)) {
    }

    /// <summary>
    /// Contructs a new instance
    /// </summary>
    /// <param name="pDescription">Description of the rule that will be verified</param>
    /// <param name="pPropertyName">Name of the property to be verified</param>
    /// <param name="pIsRequired">Whether or not a non-null value is required</param>
    /// <param name="pDisplayName">User readable display name</param>
    /// <param name="pVerifierCondition">Event handler that will perform the verification</param>
    public DelegatePropertyValueVerifier(String pDescription, String pPropertyName, Boolean pIsRequired,
      String pDisplayName, ValueVerifierCondition<T> pVerifierCondition) : this(
      new DelegatePropertyValueVerifierArgs<T>(pDescription, pPropertyName, pIsRequired, pDisplayName, null,
        pVerifierCondition)) {
    }

    /// <summary>
    /// Contructs a new instance
    /// </summary>
    /// <param name="pArgs">Configuration params for the verifier</param>
    public DelegatePropertyValueVerifier(DelegatePropertyValueVerifierArgs<T> pArgs) : base(pArgs) {
    }

    /// <summary>
    /// If a Verifier is always applicable, this method will return VerifierApplicability.Yes.  
    /// Else invokes on supplied ApplicabilityConstraint, if not null.  
    /// If no ApplicabilityConstraint is defined, Verifier is always applicable.
    /// </summary>
    /// <param name="pItemToVerify">Object to verify</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierApplicability indicating whether or not the Verifier applies</returns>
    protected override VerifierApplicability IsApplicableTyped(T pItemToVerify, TriggerContext pTriggerContext,
      VerifierContext pVerifierContext) {
      // A null constraint means the verifier always applies; otherwise the delegate's answer is
      // returned unchanged.
      return TypedVerifierArgs.ApplicabilityConstraint != null
        ? TypedVerifierArgs.ApplicabilityConstraint(pItemToVerify, pTriggerContext, pVerifierContext)
        : VerifierApplicability.Yes;
    }

    /// <summary>
    /// Invokes this instance's defined VerifierCondition, 
    /// returning the resultant VerifierResult.
    /// </summary>
    /// <param name="pItemToVerify">Object to verify</param>
    /// <param name="pValueToVerify">PropertyValue to verify</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierResult of whether or not the PropertyValue passes verification</returns>
    protected override VerifierResult VerifyValueTyped(T pItemToVerify, Object pValueToVerify,
      TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      // The trigger context is not passed on, because ValueVerifierCondition has no parameter for
      // it.
      return TypedVerifierArgs.VerifierCondition(pItemToVerify, pValueToVerify, pVerifierContext);
    }
  }
}
