namespace FensaFen.Validation {

  /// <summary>
  /// Delegate defining a custom verifier applicability constraint
  /// </summary>
  /// <param name="itemToVerify"></param>
  /// <param name="triggerContext"></param>
  /// <param name="verifierContext"></param>
  /// <returns></returns>
  public delegate VerifierApplicability ApplicabilityConstraint<T>(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext);
}
