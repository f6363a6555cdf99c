namespace FensaFen.Validation {

  /// <summary>
  /// The underlying storage for a VerifierOptions where the defaults can be null.
  /// Internal use only.
  /// </summary>
  public interface IRawVerifierOptions {

    /// <summary>
    /// The enum options use Inherit and the bool options use null to mean "not set here", so the
    /// value comes from the parent options.
    /// </summary>
    VerifierErrorContinuationMode ErrorContinuationMode { get; }

    bool? TreatWarningsAsErrors { get; }

    VerifierExecutionModes ExecutionModes { get; }

    VerifierErrorNotificationMode ErrorNotificationMode { get; }

    bool? ShouldExitOnBeforeSetError { get; }

    bool? ShouldTreatEmptyStringAsNull { get; }

  }
}
