using System.Collections;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Relational information about an entity.
  /// </summary>
  public interface IEntityReference {

    /// <summary>
    /// Entity associated with this reference.
    /// </summary>
    object FromEntity { get; }

    /// <summary>
    /// The <see cref="EntityRelationLink"/> involved in this reference.
    /// </summary>
    EntityRelationLink Link { get; }

    /// <summary>
    /// The strategy of this reference.
    /// </summary>
    EntityReferenceStrategy Strategy { get; }

    /// <summary>
    /// Indicates whether entities within this reference have been loaded.
    /// </summary>
    bool IsLoaded { get; set; }

    /// <summary>
    /// True if this reference is a scalar reference.
    /// </summary>
    bool IsScalar { get; }

    /// <summary>
    /// Add an entity to the reference.
    /// </summary>
    void AddEntity(object entity, bool updateInverse);

    /// <summary>
    /// Remove an entity from the reference.
    /// </summary>
    void RemoveEntity(object entity, bool updateInverse);

    /// <summary>
    /// Retrieve all entities in the reference according to a strategy.
    /// </summary>
    IEnumerable GetEntities(EntityReferenceStrategy strategy);
  }

}
