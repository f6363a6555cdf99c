using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Specifies the transaction locking behavior for the connection.
  /// </summary>
  public enum IsolationLevel {
  /// <summary>
  /// Values are implicit, Serializable = 0 through Unspecified = 6, so reordering changes stored
  /// values.
  /// </summary>
  Serializable,
  RepeatableRead,
  ReadCommitted,
  ReadUncommitted,
  Snapshot,
  Chaos,
  Unspecified
  }
}
