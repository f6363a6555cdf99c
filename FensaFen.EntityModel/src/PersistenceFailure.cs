namespace FensaFen.EntityModel {

  /// <summary>
  /// Describes the low level persistence failure type.
  /// </summary>
  public enum PersistenceFailure {
    /// <summary>
    /// Category of a low level persistence failure.
    /// </summary>
    Connection,
    Data,
    QueryFilter,
    Validation,
    Authorization,
    Concurrency,
    Cancelled,
    License,
    Other,
    Security,
    FileNotFound
  }

}
