namespace FensaFen.EntityModel {

  /// <summary>
  /// Multiplicity of an end of an <see cref="EntityRelation"/>.
  /// </summary>
  public enum Multiplicity {
    /// <summary>
    /// Exactly one.
    /// </summary>
    One,

    /// <summary>
    /// Zero to one - i.e optional.
    /// </summary>
    ZeroOrOne,

    /// <summary>
    /// Zero to many.
    /// </summary>
    Many,

    /// <summary>
    /// Zero or more (the target of an optional one-to-many relation).
    /// </summary>
    ZeroOrMore
  }
}
