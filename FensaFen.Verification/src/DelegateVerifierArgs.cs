using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Type-constrained Verifier condition delegate definition 
  /// for DelegateVerifier and DelegatePropertyValueVerifier
  /// </summary>
  /// <typeparam name="T">Type constraining event signature</typeparam>
  /// <param name="pItemToVerify">Object to verify</param>
  /// <param name="pValueToVerify">PropertyValue to verify</param>
  /// <param name="pVerifierContext">Context object for verification</param>
  /// <returns>VerifierResult indicating whether or not the item passes verification</returns>
  public delegate VerifierResult ValueVerifierCondition<in T>(T pItemToVerify, Object pValueToVerify,
    VerifierContext pVerifierContext);

  /// <summary>
  /// Type-constrained Verifier condition delegate definition 
  /// for DelegateVerifier and DelegatePropertyValueVerifier
  /// </summary>
  /// <typeparam name="T">Type constraining event signature</typeparam>
  /// <param name="pItemToVerify">Object to verify</param>
  /// <param name="pTriggerContext">Context object for the trigger</param>
  /// <param name="pVerifierContext">Context object for verification</param>
  /// <returns>VerifierResult indicating whether or not the item passes verification</returns>
  public delegate VerifierResult VerifierCondition<in T>(T pItemToVerify, TriggerContext pTriggerContext,
    VerifierContext pVerifierContext);

  /// <summary>
  /// Type-constrained configuration args for verifiers created with the DelegateVerifer.
  /// </summary>
  /// <typeparam name="T">Entity type to constrain this verifier to</typeparam>
  [Serializable]
  public class DelegateVerifierArgs<T> : VerifierArgs {
    private readonly String mDescription;
    private readonly ApplicabilityConstraint<T> mApplicabilityConstraint;
    private readonly VerifierCondition<T> mVerifierCondition;

    /// <summary>
    /// Description of what rule this verifier verifies
    /// </summary>
    public String Description => mDescription;

    /// <summary>
    /// Applicability constraint event
    /// </summary>
    public ApplicabilityConstraint<T> ApplicabilityConstraint => mApplicabilityConstraint;

    /// <summary>
    /// Verifier condition event
    /// </summary>
    public VerifierCondition<T> VerifierCondition => mVerifierCondition;

    /// <summary>
    /// Constructs an instance
    /// </summary>
    /// <param name="pDescription">Description of what rule this verifier verifies</param>
    /// <param name="pApplicabilityConstraint">Applicability constraint event handler</param>
    /// <param name="pVerifierCondition">Verifier condition event handler</param>
    public DelegateVerifierArgs(String pDescription, ApplicabilityConstraint<T> pApplicabilityConstraint,
      VerifierCondition<T> pVerifierCondition) {
      // The applicable type comes from T, so every instance is bound to exactly one entity type.
      ApplicableType = typeof(T);
      mDescription = pDescription;

      // The condition is mandatory; the applicability constraint may be null.
      if (pVerifierCondition == null) {
        throw new ArgumentNullException(nameof(pVerifierCondition));
      }

      mApplicabilityConstraint = pApplicabilityConstraint;
      mVerifierCondition = pVerifierCondition;
    }

    /// <summary>
    /// Constructs a copy of another instance
    /// </summary>
    /// <param name="pArgs">Args instance to copy</param>
    public DelegateVerifierArgs(DelegateVerifierArgs<T> pArgs) : base(pArgs) {
      // The delegates are shared with the copied instance, not duplicated, so both copies call the
      // same targets.
      ApplicableType = pArgs.ApplicableType;
      mDescription = pArgs.mDescription;
      mApplicabilityConstraint = pArgs.mApplicabilityConstraint;
      mVerifierCondition = pArgs.mVerifierCondition;
    }
  }
}
