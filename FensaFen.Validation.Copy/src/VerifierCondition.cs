using System;

namespace FensaFen.Validation {
  /// <summary>
  /// Delegate used in <see cref="SimpleVerifier"/>s 
  /// </summary>
  public delegate VerifierResult VerifierCondition<T>(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext);

}
