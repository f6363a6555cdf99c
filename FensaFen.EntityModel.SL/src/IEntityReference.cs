using System.Collections;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A navigation from one entity to related entities.
  /// </summary>
  public interface IEntityReference {
    object FromEntity { get; }
    EntityRelationLink Link { get; }
    EntityReferenceStrategy Strategy { get; }
    bool IsLoaded { get; set; }
    bool IsScalar { get; }
    /// <summary>
    /// updateInverse controls whether the reference on the other side is updated as well.
    /// </summary>
    void AddEntity(object entity, bool updateInverse);
    void RemoveEntity(object entity, bool updateInverse);
    IEnumerable GetEntities(EntityReferenceStrategy strategy);
  }
}
