/*
 * Builds nested query trees for relational data by wrapping relation links in RdbSubquery objects
 * and attaching them through the base class's AddSubquery. The relation overload decides the link
 * direction by comparing the relation's types with this subquery's EntityType, then passes the new
 * subquery down to the EntitySubquery overload.
 */
using System;
using System.Reflection;
using log4net;

namespace FensaFen.Persistence.Rdb {
  /// <summary>
  /// A subquery for an RDB query.
  /// </summary>
  [Serializable]
  public class RdbSubquery : EntitySubquery {

    protected RdbSubquery(RdbSubquery pEntitySubquery) : base(pEntitySubquery) { }

    public RdbSubquery(EntityRelationLink pEntityRelationLink)
      : base(pEntityRelationLink) {
      
    }

    [System.Obsolete("Use EntityRelationLink parameter; can be accessed via pEntityRelation.ToChild or pEntityRelation.ToParent")]
    public RdbSubquery(EntityRelation pEntityRelation, QueryDirection pQueryDirection)
      : base(pEntityRelation, pQueryDirection) { }

    public RdbSubquery AddSubquery(EntityRelation pEntityRelation) {

      // The child-type test comes first, so a relation whose parent and child types both equal
      // EntityType is walked ToParent.
      if (pEntityRelation.ChildType == EntityType) {
        return AddSubquery(new RdbSubquery(pEntityRelation.ToParent));
      }
      if (pEntityRelation.ParentType == EntityType) {
        return AddSubquery(new RdbSubquery(pEntityRelation.ToChild));
      }
      // If neither type matches, the error is logged and null is returned instead of throwing, so
      // callers must check the result.
      Log.Error(String.Format("This EntityRelation '{0}' does not have a parent or a child " +
            "type that matches '{1}'", pEntityRelation, EntityType));
            return (null);
    }

    public RdbSubquery AddSubquery(EntityRelationLink pEntityRelationLink) {
      return this.AddSubquery(new RdbSubquery(pEntityRelationLink));
    }

    public new RdbSubquery AddSubquery(EntitySubquery pRdbSubquery) {
      // The cast throws InvalidCastException if the base call returns something that is not an
      // RdbSubquery.
      return (RdbSubquery) base.AddSubquery(pRdbSubquery);
    }

    private static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

  }
}
