namespace FensaFen.Verification {

  /// <summary>
  /// Encapsulates a method that can be used to determine what verifiers with preset triggers should be applied
  /// to a given target instance.
  /// </summary>
  /// <typeparam name="T">The type of the target instance.</typeparam>
  /// <param name="pItemToVerify">The target instance.</param>
  /// <param name="pTriggerContext">The trigger context.</param>
  /// <param name="pVerifierContext">The verifier context.</param>
  /// <returns>A VerifierApplicability result code indicating whether or not the Verifier is applicable for the pItemToVerify instance.</returns>
  public delegate VerifierApplicability ApplicabilityConstraint<T>(T pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext);
}
