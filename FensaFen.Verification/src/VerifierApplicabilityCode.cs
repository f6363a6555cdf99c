namespace FensaFen.Verification {

  /// <summary>
  /// Represents the applicability of a verifier in the context of an application context.
  /// </summary>
  /// <seealso cref="ApplicabilityConstraint{T}" />
  /// <seealso cref="VerifierApplicability" />
  public enum VerifierApplicabilityCode {

    /// <summary>
    /// The verifier is not applicable.
    /// </summary>
    No,
    /// <summary>
    /// There are insufficient data to determine whether or not the verifier is applicable.
    /// </summary>
    InsufficientData,
    /// <summary>
    /// The verifier is applicable.
    /// </summary>
    Yes

  }
}
