/*
 * List of entities with class-name lookups, in-place replacement and a registration that also
 * reaches each entity's property and parameter lists.
 */
using System;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  public class MetaEntityList : MetaBaseList<MetaEntity> {
    public MetaEntityList() : base() { }

    /// <summary>
    /// Does the list contain an entity with the specified class name.
    /// </summary>
    public bool Contains(String pMetaEntityClassName) {
      foreach (MetaEntity metaEntity in this) {
        if (metaEntity.ClassName.Equals(pMetaEntityClassName)) {
          return true;
        }
      }
      return false;
    }

    public bool Contains(String pMetaEntityClassName, bool pIgnoreCase) {
      foreach (MetaEntity metaEntity in this) {
        // String.Compare returns 0 for equal names, so with pIgnoreCase true "Order" matches
        // "order".
        if (String.Compare(metaEntity.ClassName, pMetaEntityClassName, pIgnoreCase) == 0) {
          return true;
        }
      }
      return false;
    }

    public void Replace(MetaEntity pOldEntity, MetaEntity pNewEntity) {
      // Writing through Items bypasses the list's own add handling, so the new entity's parent and
      // the modified mark are set by hand; an old entity that is absent gives index -1 and the
      // write fails.
      Items[Items.IndexOf(pOldEntity)] = pNewEntity;
      pNewEntity.Parent = this;
      MarkModified();
    }

    public override void Register(OrmRoot pRoot) {
      base.Register(pRoot);
      // Property and parameter lists hang under each entity, so the base registration alone does
      // not reach them.
      foreach (MetaEntity metaEntity in this) {
        metaEntity.MetaProperties.Register(pRoot);
        metaEntity.MetaParameters.Register(pRoot);
      }
    }
  }
}
