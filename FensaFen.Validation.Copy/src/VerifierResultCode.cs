namespace FensaFen.Validation {
  /// <summary>
  /// Indicates the success or failure of a <see cref="Verifier"/> execution.
  /// </summary>
  public enum VerifierResultCode {
    /// <summary>
    /// An error occurred.
    /// </summary>
    Error = 0,
    /// <summary>
    /// Insufficient data to determine successful verifier execution.
    /// </summary>
    ErrorInsufficientData = 1,
    /// <summary>
    /// Verifier executed sucessfully.
    /// </summary>
    Ok = 2,
    /// <summary>
    /// Verifier not applicable, and thus was not executed.
    /// </summary>
    OkNotApplicable = 3,
    /// <summary>
    /// Verifier executed sucessfully with a warning.
    /// </summary>
    OkWarning = 4
  }
}
