/*
 * List of relation properties with removal and lookups keyed either on the relation each property
 * belongs to or on the property's name.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.DevTools.Orm {
  public class MetaRelationPropertyList : MetaBaseList<MetaRelationProperty> {
    public MetaRelationPropertyList()
      : base() {
    }

    public MetaRelationPropertyList(IList pMetaRelationProperties) {
      foreach (MetaRelationProperty metaRelationProperty in pMetaRelationProperties) {
        Add(metaRelationProperty);
      }
    }

    public void RemoveMetaRelation(MetaRelation pMetaRelation) {
      foreach (MetaRelationProperty metaRelationProperty in new FensaFen.Util.IterIsolate(this)) {
        MetaRelation metaRelation = metaRelationProperty.MetaRelation;
        // A property with no relation is removed too, and matching is by relation Name, so a
        // different relation object with the same name is also removed.
        if (metaRelation == null || metaRelation.Name == pMetaRelation.Name) {
          Remove(metaRelationProperty);
        }
      }
    }

    public bool ContainsMetaRelation(MetaRelation pMetaRelation, bool pIsSelfReferentialChild) {
      foreach (MetaRelationProperty metaRelationProperty in this) {
        // Both RelationId and the self-referential flag must match, so for one relation an entry
        // with the flag true and one with it false count separately.
        if (metaRelationProperty.MetaRelation.RelationId == pMetaRelation.RelationId && metaRelationProperty.IsSelfReferentialChild == pIsSelfReferentialChild) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Does the MetaRelationPropertyList contain the key?
    /// </summary>
    public bool Contains(string pPropertyName) {
      foreach (MetaRelationProperty metaRelationProperty in this) {
        if (metaRelationProperty.Name.Equals(pPropertyName)) {
          return true;
        }
      }
      return false;
    }
  }
}
