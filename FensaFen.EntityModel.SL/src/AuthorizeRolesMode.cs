namespace FensaFen.EntityModel {
  /// <summary>
  /// Determines whether a user needs any or all of the listed roles.
  /// </summary>
  public enum AuthorizeRolesMode {
    /// <summary>
    /// Any one of the roles suffices.
    /// </summary>
    Any = 0,
    /// <summary>
    /// All of the roles are required.
    /// </summary>
    All = 1,
  }
}
