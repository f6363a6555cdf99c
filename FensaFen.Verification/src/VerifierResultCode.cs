namespace FensaFen.Verification {
  /// <summary>
  /// Indicates the result of a verification.
  /// </summary>
  /// <remarks>
  /// Note: The constants are ordered by 'severity', so that the code values (ints) can be
  /// easily used by comparison operators.
  /// </remarks>
  public enum VerifierResultCode {

    /// <summary>
    /// The verifier failed.
    /// </summary>
    Error,
    /// <summary>
    /// Unable to determine if the verification succeeded or failed because of insufficient data.
    /// </summary>
    ErrorInsufficientData,
    /// <summary>
    /// The verifier succeeded.
    /// </summary>
    Ok,
    /// <summary>
    /// The verifier was not applicable to the type or context, and therefore no results were generated.
    /// </summary>
    /// <remarks>
    /// This code is typically used where a verifier declaration is valid for a given type hierarchy, 
    /// but where the type cannot be explicitly known by the verifier, so this type is used to indicate that the verifier should be ignored.
    /// </remarks>
    OkNotApplicable,
    /// <summary>
    /// Success, but there is a warning.
    /// </summary>
    OkWarning,
    /// <summary>
    /// The verification failed (the spelling some verifiers use for Error).
    /// </summary>
    Fail = Error,
    /// <summary>
    /// The verification succeeded (the spelling some verifiers use for Ok).
    /// </summary>
    Success = Ok
  }
}
