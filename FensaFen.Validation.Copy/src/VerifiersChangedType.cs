using System;

namespace FensaFen.Validation {
  /// <summary>
  /// Type of the changes to the <see cref="Verifier"/> list or Trigger list.
  /// </summary>
  public enum VerifiersChangedType {
    /// <summary>
    /// A verifier was added
    /// </summary>
    VerifierAdded = 1,
    /// <summary>
    /// A verifier was removed
    /// </summary>
    VerifierRemoved,
    /// <summary>
    /// One or more triggers for a verifier was added.  
    /// See <see cref="VerifiersChangedEventArgs.Trigger"/> for details.
    /// </summary>
    TriggerAdded,
    /// <summary>
    /// One or more triggers for a verifier was removed.
    /// See <see cref="VerifiersChangedEventArgs.Trigger"/> for details.
    /// </summary>
    TriggerRemoved
  }
}
