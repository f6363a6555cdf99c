namespace FensaFen.Verification {

  /// <summary>
  /// Encapsulates a method that represents a <see cref="VerifierResult"/>. 
  /// </summary>
  /// <typeparam name="T">The type of the target instance.</typeparam>
  /// <param name="pItemToVerify">The target instance.</param>
  /// <param name="pTriggerContext">The trigger context.</param>
  /// <param name="pVerifierContext">The verifier context.</param>
  public delegate VerifierResult VerifierCondition<T>(T pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext);
}
