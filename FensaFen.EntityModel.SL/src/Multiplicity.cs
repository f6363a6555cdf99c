namespace FensaFen.EntityModel {
  /// <summary>
  /// Enumerates the multiplicities which can be specified in an Association.
  /// </summary>
  public enum Multiplicity {
    /// <summary>
    /// One = 0, so a default Multiplicity is One, not ZeroOrOne.
    /// </summary>
    One,
    ZeroOrOne,
    Many
  }
}
