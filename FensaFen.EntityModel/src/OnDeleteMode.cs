namespace FensaFen.EntityModel {

  /// <summary>
  /// Describes what happens to related entities on delete.
  /// </summary>
  public enum OnDeleteMode {
    /// <summary>
    /// No action.
    /// </summary>
    None = 0,

    /// <summary>
    /// Cascade the delete.
    /// </summary>
    Cascade = 1,

    /// <summary>
    /// Restrict the delete.
    /// </summary>
    Restrict = 2
  }
}
