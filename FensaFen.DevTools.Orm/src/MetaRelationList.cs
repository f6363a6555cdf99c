using System;
using System.Collections;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// List of MetaRelation objects.
  /// </summary>
  public class MetaRelationList : MetaBaseList<MetaRelation> {
    public MetaRelationList()
      : base() {
    }

    /// <summary>
    /// The constructor goes through Add, so similar relations in the source list are silently
    /// dropped.
    /// </summary>
    public MetaRelationList(IList pMetaRelations)
      : base() {
      foreach (MetaRelation metaRelation in pMetaRelations) {
        Add(metaRelation);
      }
    }

    public override void Register(OrmRoot pRoot) {
      // OrmRoot should be set as the Parent prior to this call.
      base.Register(pRoot);
      foreach (MetaRelation metaRelation in this) {
        // MUST call manually because MetaColumnPairs are not a MetaBaseList
        metaRelation.ColumnPairs.Register(pRoot);
      }
    }

    /// <summary>
    /// Duplicates judged by IsSimilarTo are refused, and false is returned instead of adding them.
    /// </summary>
    public bool Add(MetaRelation pMetaRelation) {
      if (ContainsSimilar(pMetaRelation)) {
        return false; // Means we did not add it.
      }
      base.Add(pMetaRelation);
      return true;
    }

    public override bool Equals(object pObject) {
      MetaRelationList metaRelationList = pObject as MetaRelationList;
      if (metaRelationList == null) {
        return false;
      }
      // Equality is element-wise, and the hash comes from the same helper so equal lists hash
      // alike.
      return CollectionFns.Equals(this, metaRelationList);
    }

    public override int GetHashCode() {
      return CollectionFns.GetHashCode(this);
    }

    public MetaRelationList Clone() {
      // Modification marking is off while clones are added, and is reset to false afterwards
      // rather than restored. Root must be set. A relation whose Clone throws is traced and left
      // out, so the copy can be shorter than the original.
      Root.ModificationSuppressed = true;
      MetaRelationList clonedMetaRelationList = new MetaRelationList();

      foreach (MetaRelation metaRelation in this) {
        try {
          clonedMetaRelationList.Add((MetaRelation)metaRelation.Clone());
        }
        catch (Exception exception) {
          FensaFen.Util.TraceFns.WriteLine(exception.Message);
        }
      }

      Root.ModificationSuppressed = false;
      return clonedMetaRelationList;
    }

    /// <summary>
    /// Returns bool indicating whether a MetaRelation involves a particular property.  Useful for finding "orphaned" MetaRelations that no longer involve any properties.
    /// </summary>
    /// <param name="pMetaProperty"></param>
    public bool InvolvesProperty(MetaProperty pMetaProperty) {
      foreach (MetaRelation metaRelation in this) {
        if (metaRelation.InvolvesProperty(pMetaProperty)) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The first similar relation found decides the result.
    /// </summary>
    public bool ContainsSimilar(MetaRelation pMetaRelation) {
      foreach (MetaRelation metaRelation in this) {
        if (pMetaRelation.IsSimilarTo(metaRelation)) {
          return true;
        }
      }
      return false;
    }
  }
}
