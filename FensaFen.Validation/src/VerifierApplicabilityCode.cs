namespace FensaFen.Validation {
  /// <summary>
  /// An enumeration that provides the possible applicability states for a verifier.
  /// </summary>
  public enum VerifierApplicabilityCode {
    /// <summary>
    /// The verifier is does not apply.
    /// </summary>
    No = 0, 
    
    /// <summary>
    /// The verifier is not yet applicable because we do not have sufficient data in order to execute.
    /// </summary>
    InsufficientData = 1, 
    
    /// <summary>
    /// The verifier is applicable.
    /// </summary>
    Yes = 2, 
  }

}
