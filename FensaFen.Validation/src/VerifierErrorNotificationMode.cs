namespace FensaFen.Validation {
  /// <summary>
  /// Defines how the results of a validation run should be treated for the current validator
  /// </summary>
  public enum VerifierErrorNotificationMode {
    /// <summary>
    /// Takes the mode from the parent options instead of choosing one here.
    /// </summary>
    Inherit,

    /// <summary>
    /// Validation results are kept but no other action is taken.
    /// </summary>
    Notify,

    /// <summary>
    /// If a verification step fails an exception will be raised but the verification
    /// results will not be kept.
    /// </summary>
    ThrowException,

    /// <summary>
    /// Validation results are kept and an exception will be raised
    /// if any verification fails.
    /// </summary>
    NotifyAndThrowException,
  }
}
