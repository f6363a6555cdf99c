using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// The kind of concurrency value maintained for a property.
  /// </summary>
  public enum ConcurrencyStrategy {
    /// <summary>
    /// No concurrency value.
    /// </summary>
    None = 0,
    /// <summary>
    /// A new Guid is assigned.
    /// </summary>
    AutoGuid = 1,
    /// <summary>
    /// The current date and time is assigned.
    /// </summary>
    AutoDateTime = 2,
    /// <summary>
    /// The value is incremented.
    /// </summary>
    AutoIncrement = 3,
    /// <summary>
    /// The value is set by a server callback.
    /// </summary>
    ServerCallback = 4,
    /// <summary>
    /// The value is set by the client.
    /// </summary>
    Client = 5,
  }
}
