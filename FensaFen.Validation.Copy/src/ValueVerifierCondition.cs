using System;

namespace FensaFen.Validation {
  /// <summary>
  /// Delegate used in <see cref="PropertyValueVerifier"/>s 
  /// </summary>
  public delegate VerifierResult ValueVerifierCondition<T>(T itemToVerify, Object valueToVerify, VerifierContext verifierContext);

}
