namespace FensaFen.Validation {
  /// <summary>
  /// Enumeration indicating what action the VerifierEngine should take after encountering
  /// a failed verifier.
  /// </summary>
  public enum VerifierErrorNotificationMode {
    /// <summary>
    /// Use the ErrorNotificationMode in the VerifierEngine
    /// </summary>
    Inherit = 0,
    /// <summary>
    /// Notify the VerifierResultCollection.
    /// </summary>
    Notify = 1,
    /// <summary>
    /// Throw a VerifierResultException 
    /// </summary>
    ThrowException = 2,
    /// <summary>
    /// Both notify the VerifierResultCollection and throw a VerifierResultException
    /// </summary>
    NotifyAndThrowException = 3,
  }

}
