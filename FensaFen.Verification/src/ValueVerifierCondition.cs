namespace FensaFen.Verification {
  /// <summary>
  /// Encapsulates a method that represents the execution of a ValueVerifier.
  /// </summary>
  /// <typeparam name="T">The type of the target instance.</typeparam>
  /// <param name="pItemToVerify">The target instance.</param>
  /// <param name="pValueToVerify">The value to be verified.</param>
  /// <param name="pVerifierContext">The verifier context.</param>
  /// <returns>A VerifierResult for the condition.</returns>
  /// <seealso cref="VerifierResult"/>
  /// <seealso cref="ValueVerifier{T}"/>
  public delegate VerifierResult ValueVerifierCondition<T>(T pItemToVerify, object pValueToVerify, VerifierContext pVerifierContext);
}
