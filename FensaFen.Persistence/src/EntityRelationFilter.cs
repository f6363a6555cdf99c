/*
 * Pairs one Entity with one EntityRelation so callers can test parent and child links through that
 * relation alone, by forwarding to the entity's own IsChildOf and IsParentOf.
 */
namespace FensaFen.Persistence {
  /// <summary>
  /// Internal only.
  /// </summary>

  class EntityRelationFilter {

    public EntityRelationFilter(Entity pEntity, EntityRelation pEntityRelation) {
      mEntity = pEntity;
      mEntityRelation = pEntityRelation;
    }

    public Entity Entity {
      get { return mEntity; }
    }

    public EntityRelation EntityRelation {
      get { return mEntityRelation; }
    }

    public bool IsChildOf(Entity pEntity) {
      // The stored entity is the one tested, and pEntity is the other side.
      return mEntity.IsChildOf(pEntity, mEntityRelation);
    }

    public bool IsParentOf(Entity pEntity) {
      return mEntity.IsParentOf(pEntity, mEntityRelation);
    }

    Entity mEntity;
    EntityRelation mEntityRelation;
  }
}
