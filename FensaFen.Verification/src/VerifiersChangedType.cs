namespace FensaFen.Verification {

  /// <summary>
  /// Indicates the type of event fired when a change is made to 
  /// the <see cref="VerifierMgr"/>.
  /// </summary>
  public enum VerifiersChangedType {
    /// <summary>
    /// A verifier was added.
    /// </summary>
    VerifierAdded = 1,
    /// <summary>
    /// A verifier was removed.
    /// </summary>
    VerifierRemoved = 2,
    /// <summary>
    /// A trigger was added.
    /// </summary>
    TriggerAdded = 3,
    /// <summary>
    /// A trigger was removed.
    /// </summary>
    TriggerRemoved = 4
  }
}
