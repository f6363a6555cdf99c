namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// How a <see cref="SessionScope"/> takes the session's lock on its persistent connections.
  /// </summary>
  public enum PersistentConnectionSessionType {
    /// <summary>Server work that takes no session lock.</summary>
    Server,
    /// <summary>Takes the session lock for reading (queries).</summary>
    Shared,
    /// <summary>Takes the session lock for writing.</summary>
    Exclusive
  }
}
