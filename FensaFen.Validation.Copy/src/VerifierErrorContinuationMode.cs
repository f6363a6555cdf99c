namespace FensaFen.Validation {
  /// <summary>
  /// Enumeration indicating what action the VerifierEngine should take after encountering
  /// a failed verifier.
  /// </summary>
  public enum VerifierErrorContinuationMode {
    /// <summary>
    /// Use the ErrorContinuationMode in the VerifierEngine.
    /// </summary>
    Inherit = 0,
    /// <summary>
    /// Stop any further execution.
    /// </summary>
    Stop = 1,
    /// <summary>
    /// Execute all other verifiers.
    /// </summary>
    Continue = 2
  }
}
