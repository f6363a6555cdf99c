namespace FensaFen.Validation {
  /// <summary>
  /// Enumerates the possible status' of a Validation result.
  /// </summary>
  public enum VerifierResultCode {
    /// <summary>
    /// Verifier has failed, correction is required.
    /// </summary>
    Error,

    /// <summary>
    /// There is not enough data for the validation to finish.
    /// </summary>
    ErrorInsufficientData = 1,

    /// <summary>
    /// Verifier has succeeded.
    /// </summary>
    Ok = 2,

    /// <summary>
    /// Verifier is successful because it is not applicable.
    /// </summary>
    OkNotApplicable,

    /// <summary>
    /// Verifer has succeeded but with warning.
    /// </summary>
    OkWarning,

  }

}
