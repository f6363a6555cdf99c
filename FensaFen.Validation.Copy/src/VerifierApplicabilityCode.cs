namespace FensaFen.Validation {
  /// <summary>
  /// Ordered so that higher values mean more applicable.
  /// </summary>
  public enum VerifierApplicabilityCode {
    /// <summary>
    /// Indicates that this Verifier is not applicable and should not be executed.
    /// </summary>
    No = 0,
    /// <summary>
    /// Indicates that insufficient data is available to know if this 
    /// Verifier is applicable.
    /// </summary>
    InsufficientData = 1,
    /// <summary>
    /// Indicates that this Verifier is applicable and should be executed.
    /// </summary>
    Yes = 2,
  }

}
