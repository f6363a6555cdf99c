namespace FensaFen.Verification {
  /// <summary>
  /// Specifies the behavior of <see cref="VerifierMgr.ExecuteVerifierTree(object, VerifierResultCollection)"/> when a verifier is encountered that 
  /// returns a <see cref="VerifierResult"/> with Result=<see cref="VerifierResultCode.Error">Error</see>
  /// </summary>
  public enum VerifierOnErrorMode {
    /// <summary>
    /// Stop executing current branch of verifier tree. 
    /// </summary>
    /// <remarks>
    /// A typical use of this is to prevent executing sibling verifiers when one verifier fails (such as a null check.) 
    /// This is the default behavior when using the <see cref="VerifierMgr.ExecuteVerifierTree(object, VerifierResultCollection)"/> method.
    /// </remarks>
    Stop = 0,
    /// <summary>
    /// Continue executing verifiers.
    /// </summary>
    Continue = 1
  }
}
