using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Specialized Verifier that employs a delegate to perform Value Verification.
  /// </summary>
  /// <typeparam name="T">Entity type to constrain this verifier to</typeparam>
  public class DelegateVerifier<T> : Verifier<T> where T : class {
    /// <summary>
    /// Returns a description of the rule that is being verified
    /// </summary>
    public override String Description => TypedVerifierArgs.Description;

    /// <summary>
    /// Strongly-type args property for this instance
    /// </summary>
    public DelegateVerifierArgs<T> TypedVerifierArgs => (DelegateVerifierArgs<T>) VerifierArgs;

    /// <summary>
    /// Contructs a new instance
    /// </summary>
    /// <param name="pDescription">Description of what rule this verifier verifies</param>
    /// <param name="pVerifierCondition">Delegate that verifies this verifier's condition has been met</param>
    public DelegateVerifier(String pDescription, VerifierCondition<T> pVerifierCondition) :
      this(new DelegateVerifierArgs<T>(pDescription, null, pVerifierCondition)) {
    }

    /// <summary>
    /// Contructs a new instance
    /// </summary>
    /// <param name="pDescription">Description of what rule this verifier verifies</param>
    /// <param name="pApplicabilityConstraint">Delegate that verifies whether or not the applicability constraint has been met</param>
    /// <param name="pVerifierCondition">Delegate that verifies this verifier's condition has been met</param>
    public DelegateVerifier(String pDescription, ApplicabilityConstraint<T> pApplicabilityConstraint,
      VerifierCondition<T> pVerifierCondition) :
      this(new DelegateVerifierArgs<T>(pDescription, pApplicabilityConstraint, pVerifierCondition)) {
    }

    /// <summary>
    /// Contructs a new instance
    /// </summary>
    /// <param name="pArgs">Configuration params for the verifier</param>
    public DelegateVerifier(DelegateVerifierArgs<T> pArgs) : base(pArgs) {
    }

    /// <summary>
    /// Performs no-op and returns VerifierApplicability.Yes if an ApplicabilityConstraint has not been set.
    /// If an ApplicabilityConstraint has been set, this method invokes it and
    /// returns VerifierApplicability.Yes or VerifierApplicability.No.
    /// </summary>
    /// <param name="pItemToVerify">Object to verify</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierApplicability indicating whether or not the Verifier applies</returns>
    protected override VerifierApplicability IsApplicableTyped(T pItemToVerify, TriggerContext pTriggerContext,
      VerifierContext pVerifierContext) {
      // With no constraint set, every item of type T is treated as applicable.
      return TypedVerifierArgs.ApplicabilityConstraint != null
        ? TypedVerifierArgs.ApplicabilityConstraint(pItemToVerify, pTriggerContext, pVerifierContext)
        : VerifierApplicability.Yes;
    }

    /// <summary>
    /// Invokes this verifier's configured VerifierCondition.
    /// </summary>
    /// <param name="pItemToVerify">Object to verify</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierResult of whether or not the PropertyValue passes verification</returns>
    protected override VerifierResult VerifyTyped(T pItemToVerify, TriggerContext pTriggerContext,
      VerifierContext pVerifierContext) => TypedVerifierArgs.VerifierCondition(pItemToVerify, pTriggerContext, pVerifierContext);
  }
}
