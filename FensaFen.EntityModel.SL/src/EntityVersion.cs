namespace FensaFen.EntityModel {
  /// <summary>
  /// Indicates the relevant version of an entity.
  /// </summary>
  public enum EntityVersion {

    /// <summary>
    /// The DataEntityState with which this EntityManager was instantiated.
    /// Typically this is the Current version.
    /// </summary>
    Default  =  0,
    /// <summary>
    /// The Original version of an entity.
    /// Original is the of the DataEntityState at the time the entity was created or last committed.
    /// </summary>
    Original = 0x100,
    /// <summary>
    /// The Current (possibly modified) version of an entity.
    /// Current is the DataEntityState after any modifications are made after the Current DataEntityState
    /// has been established
    /// </summary>
    Current  = 0x200,
    /// <summary>
    /// The proposed version of an entity as set in the EntityProperty's SetHandler.
    /// This EntityState is available on during the SetHandle only.
    /// </summary>
    Proposed =  0x400,
  }
}
