namespace FensaFen.Validation {

  /// <summary>
  /// Signature for a custom verifier.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="itemToVerify"></param>
  /// <param name="triggerContext"></param>
  /// <param name="verifierContext"></param>
  /// <returns></returns>
  public delegate VerifierResult VerifierCondition<T>(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext);
}
