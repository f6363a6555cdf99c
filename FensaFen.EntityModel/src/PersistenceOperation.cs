namespace FensaFen.EntityModel {

  /// <summary>
  /// Describes the category of a persistence operation.
  /// </summary>
  public enum PersistenceOperation {

    /// <summary>
    /// A connection to a backing store was attempted.
    /// </summary>
    Connect,

    /// <summary>
    /// A call to enitity server to login a user.
    /// </summary>
    Login,

    /// <summary>
    /// A query execution.
    /// </summary>
    Query,

    /// <summary>
    /// A save to a backing store.
    /// </summary>
    Save,

    /// <summary>
    /// A fixup operation after the save of new entities.
    /// </summary>
    IdFixup,

    /// <summary>
    /// An unclassified operation.
    /// </summary>
    Other,
    Startup
  }
}
