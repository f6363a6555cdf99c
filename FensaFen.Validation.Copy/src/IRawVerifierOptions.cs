/*
 * Exposes verifier settings as stored, where a null flag or an Inherit enum value leaves that
 * setting to be taken from an outer source.
 */
using System;

namespace FensaFen.Validation {
  public interface IRawVerifierOptions {
    VerifierErrorContinuationMode ErrorContinuationMode { get; }
    Nullable<Boolean> TreatWarningsAsErrors { get; }
    VerifierExecutionModes ExecutionModes { get; }
    VerifierErrorNotificationMode ErrorNotificationMode { get; }
    Nullable<Boolean> ShouldExitOnBeforeSetError { get;}
    Nullable<Boolean> ShouldTreatEmptyStringAsNull { get;}
  }
}
