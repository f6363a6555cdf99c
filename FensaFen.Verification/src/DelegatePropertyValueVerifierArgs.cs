using System;

namespace FensaFen.Verification {
  /// <summary>
  /// Delegate that describes the expected method structure for an applicability constraint
  /// </summary>
  /// <typeparam name="T">Type constraining event signature</typeparam>
  /// <param name="pItemToVerify">Object to verify</param>
  /// <param name="pTriggerContext">Context object for the trigger</param>
  /// <param name="pVerifierContext">Context object for verification</param>
  /// <returns>VerifierApplicability indicating whether or not the verifier is applicable to this case</returns>
  public delegate VerifierApplicability ApplicabilityConstraint<in T>(T pItemToVerify, TriggerContext pTriggerContext,
    VerifierContext pVerifierContext);

  /// <summary>
  /// Type-constrained configuration args for verifiers created with the DelegatePropertyValueVerifer.
  /// </summary>
  /// <typeparam name="T">Entity type to constrain this verifier to</typeparam>
  public class DelegatePropertyValueVerifierArgs<T> : PropertyValueVerifierArgs<T> {
    private readonly String mDescription;
    private readonly ApplicabilityConstraint<T> mApplicabilityConstraint;
    private readonly ValueVerifierCondition<T> mVerifierCondition;

    /// <summary>
    /// Description of what rule this verifier verifies
    /// </summary>
    public String Description => mDescription;

    /// <summary>
    /// Applicability constraint, if any
    /// </summary>
    public ApplicabilityConstraint<T> ApplicabilityConstraint => mApplicabilityConstraint;

    /// <summary>
    /// Verifier condition callback
    /// </summary>
    public ValueVerifierCondition<T> VerifierCondition => mVerifierCondition;

    /// <summary>
    /// Constructs a new instance
    /// </summary>
    /// <param name="pDescription">Description of what rule this verifier verifies</param>
    /// <param name="pPropertyName">Name of the property to be verified</param>
    /// <param name="pIsRequired">Whether or not a non-null value is required</param>
    /// <param name="pDisplayName">User readable display name</param>
    /// <param name="pApplicabilityConstraint">Delegate to verify verifier constraints</param>
    /// <param name="pVerifierCondition">Delegate to perform verification</param>
    public DelegatePropertyValueVerifierArgs(String pDescription, String pPropertyName, Boolean pIsRequired, String pDisplayName,
      ApplicabilityConstraint<T> pApplicabilityConstraint, ValueVerifierCondition<T> pVerifierCondition)
      : base(pPropertyName, pIsRequired, pDisplayName) {

      // A null description is accepted, so Description on the verifier may be null.
      mDescription = pDescription;

      // Only the condition is mandatory; a verifier without it could not produce a result.
      if (pVerifierCondition == null) {
        throw new ArgumentNullException(nameof(pVerifierCondition));
      }
      // A null constraint is allowed and is read as "always applicable" by the verifier.
      mApplicabilityConstraint = pApplicabilityConstraint;
      mVerifierCondition = pVerifierCondition;
    }
  }
}
