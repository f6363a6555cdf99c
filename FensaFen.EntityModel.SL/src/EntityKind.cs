namespace FensaFen.EntityModel {
  /// <summary>
  /// The kind of a structural type.
  /// </summary>
  public enum EntityKind {
    /// <summary>
    /// An entity
    /// </summary>
    Entity,
    /// <summary>
    /// A complex object
    /// </summary>
    ComplexObject,
    /// <summary>
    /// A user defined type
    /// </summary>
    UDT,
  }
}
