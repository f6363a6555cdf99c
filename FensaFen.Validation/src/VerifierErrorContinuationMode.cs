namespace FensaFen.Validation {
  /// <summary>
  /// Determines error handling of the verifier process.
  /// </summary>
  public enum VerifierErrorContinuationMode {
    /// <summary>
    /// Takes the mode from the parent options instead of choosing one here.
    /// </summary>
    Inherit,

    /// <summary>
    /// When the first error is encountered, the remaining verifier run queue is skipped.
    /// </summary>
    Stop,

    /// <summary>
    /// Continue with the next queue item in spite of error.
    /// </summary>
    Continue,
  }

}
