namespace FensaFen.EntityModel {

  /// <summary>
  /// Result status of an entity save operation.
  /// </summary>
  public enum SaveStatus {
    /// <summary>
    /// The save operation is incomplete.
    /// </summary>
    Incomplete = 0,
    /// <summary>
    /// The save operation did not make any changes.
    /// </summary>
    NoOperation = 1,
    /// <summary>
    /// The save operation was cancelled.
    /// </summary>
    Cancelled = 2,
    /// <summary>
    /// An exception occurred during the save operation and was handled.
    /// </summary>
    ExceptionHandled = 3,
    /// <summary>
    /// The save operation completed normally.
    /// </summary>
    Normal = 4,
    /// <summary>
    /// No save has run.
    /// </summary>
    None = 5
  };

}
