namespace FensaFen.EntityModel {

  /// <summary>
  /// Enum specifying whether or not to serialize standard properties on every entity.
  /// </summary>
  public enum SerializationContextMode {
    /// <summary>
    /// Entity model determines serialization context. Default behavior.
    /// </summary>
    Default = 0,
    /// <summary>
    /// Always serialize standard properties. This behaves like FensaFen Entity Model v4.x.
    /// </summary>
    Standard = 1,
    /// <summary>
    /// Custom serializer is responsible for serializing standard properties on tagged entities.
    /// </summary>
    Alternate = 2
  }


  /// <summary>
  /// Permissions granted to a client query from the server.
  /// </summary>
  public enum ClientQueryPermissions {
    /// <summary>
    /// EntityExpand actions are disallowed.
    /// </summary>
    Minimal = 0,
    /// <summary>
    /// EntityExpand include actions are allowed.
    /// </summary>
    AllowIncludes = 1,
    /// <summary>
    /// EntityExpand select actions are allowed.
    /// </summary>
    AllowProjections = 2,
    /// <summary>
    /// EntityExpand both include and select actions are allowed.
    /// </summary>
    All = AllowIncludes | AllowProjections
  }
}
