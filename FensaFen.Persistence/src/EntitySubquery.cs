namespace FensaFen.Persistence {
  using System;
  using System.Data;
  using System.Collections;

  /// <summary>
  /// A query that represents the underlying <see cref="Entity"/> rows that match a query 
  /// <see cref="EntityRelationLink">related</see> to the original query's result set.
  /// </summary>
  /// <remarks>
  /// This object is returned by the <see cref="EntityQuery.GetChildQuery"/> and 
  /// <see cref="EntityQuery.GetParentQuery"/> methods, and the more convenient
  /// <see cref="EntityRelationLink.GetChildrenOf(FensaFen.Persistence.EntityQuery)"/> and 
  /// <see cref="EntityRelationLink.GetParentOf(FensaFen.Persistence.EntityQuery)"/> methods.
  /// See also, the MSDN <a href="http://msdn2.microsoft.com/en-us/library/bb399411.aspx#Subqueries">Subqueries in Entity SQL</a> documentation.
  /// <para>
  /// <b>Serialization:</b> <see cref="EntitySubquery"/> objects are serializable.
  /// </para>
  /// </remarks>
  [Serializable]
  public class EntitySubquery : EntityQuery, IEntityQueryExpression, ICloneable {
    
    private EntityRelationLink mEntityRelationLink;

    /// <summary>
    /// Returns the relation used to construct the subquery.
    /// </summary>
    public EntityRelationLink EntityRelationLink {
      get {return mEntityRelationLink;}
    }

    /// <summary>
    /// Returns the relation being used to construct the subquery .
    /// </summary>
    public EntityRelation EntityRelation {
      get {return mEntityRelationLink.EntityRelation;}
    }

    /// <summary>
    /// Returns the direction used to construct the subquery .
    /// </summary>
    public QueryDirection QueryDirection {
      get {return mEntityRelationLink.QueryDirection;}
    }

    /// <summary>
    /// Constructs an EntitySubquery via the specified <see cref="EntityRelationLink"/>.
    /// </summary>
    public EntitySubquery(EntityRelationLink pEntityRelationLink) :
      base(pEntityRelationLink.ToType) {
      // The link is kept as given; the relation and direction properties read through it and are
      // not copied.
      mEntityRelationLink = pEntityRelationLink;
    }

    /// <summary>
    /// Constructs an EntitySubquery via a (deprecated) <see cref="EntityRelation"/> in a 
    /// specified <see cref="QueryDirection"/>.
    /// </summary>
    /// <param name="pEntityRelation">The EntityRelation to use to create the subquery; a new EntityRelationLink object will be created with a <c>pRelationAlias</c> of <c>null</c>.</param>
    /// <param name="pQueryDirection">The direction of the query - either <see cref="QueryDirection.ChildQuery"/> or 
    /// <see cref="QueryDirection.ParentQuery"/>.</param>
    [Obsolete("Use EntityRelationLink parameter; can be accessed via pEntityRelation.ToChild or pEntityRelation.ToParent")]
    public EntitySubquery(EntityRelation pEntityRelation,
        QueryDirection pQueryDirection) :
      this(EntityRelationLink.From(pEntityRelation, pQueryDirection)) {
    }

    /// <summary>
    /// Constructs a new EntitySubquery from an existing one - called by derived Clone methods.
    /// </summary>
    /// <param name="pEntitySubquery"></param>
    protected EntitySubquery(EntitySubquery pEntitySubquery) :
      base (pEntitySubquery) {
      // The clone shares the same link instance, which keeps reference equality between the
      // original and the clone.
      mEntityRelationLink = pEntitySubquery.mEntityRelationLink;
    }

    #region ICloneable Members
    /// <summary>
    /// Produces a clone of the EntitySubquery object.
    /// </summary>
    public override object Clone() {
      // Returns a new EntitySubquery even when called on a derived type, unless that type
      // overrides Clone.
      return new EntitySubquery(this);
    }
    #endregion

    /// <summary>
    /// Runs the current subquery through the <see cref="PersistenceManager"/> 
    /// against the specified <see cref="IPersistenceStore"/> and returns the related
    /// (having the opposite <see cref="QueryDirection"/>) matching <see cref="Entity"/> (super)classes.
    /// </summary>
    /// <param name="pPersistenceManager">The <see cref="PersistenceManager"/> against which the query will be executed.</param>
    /// <returns>An array of matching entities; array type is based on this query direction: if this
    /// query is a <see cref="QueryDirection.ChildQuery"/> then the returned array will be of type 
    /// <see cref="EntityRelation.ParentType"/>; if this query is a <see cref="QueryDirection.ParentQuery"/>
    /// then the returned array will be of type <see cref="EntityRelation.ChildType"/>.</returns>
    public IList FindSuperRows(PersistenceManager pPersistenceManager) {
      // FindRows returns matches of this subquery's own type; the related rows are then looked up
      // in the opposite direction of the link.
      Entity[] rows = (Entity[])FindRows(pPersistenceManager);
      if (rows.Length > 0) {
        // A child query yields parent rows, and a parent query yields child rows, so the direction
        // selects both the lookup and the array element type.
        if (mEntityRelationLink.QueryDirection == QueryDirection.ChildQuery)
          return pPersistenceManager.FindParents(rows, EntityRelation);
        else
          return pPersistenceManager.FindChildren(rows, EntityRelation);
      } else {
        // With no matches, an empty array is still typed by the relation's parent or child type,
        // so callers can rely on the element type even when nothing is found.
        if (mEntityRelationLink.QueryDirection == QueryDirection.ChildQuery)
          return (DataRow[])Array.CreateInstance(EntityRelation.ParentType,
            0);
        else
          return (DataRow[])Array.CreateInstance(EntityRelation.ChildType,
            0);
      }
    }
    #region Equals and GetHashCode methods

    /// <summary>
    /// Determines whether the specified <see cref="Object"/> is equal to the current object.
    /// </summary>
    /// <param name="pObject">The <see cref="object"/> to compare with the current <see cref="object"/>.</param>
    /// <returns>True if the specified <see cref="Object"/> is equal to the current object; otherwise, false.</returns>
    public override bool Equals(object pObject) {
      // Anything that is not an EntitySubquery, including null, is never equal; the base
      // comparison then covers the shared query state.
      EntitySubquery tempSubquery = pObject as EntitySubquery;
      if (tempSubquery == null)
        return false;

      if (!base.Equals(pObject))
        return false;

      // The link is compared by reference, so two subqueries over equal but distinct link objects
      // are not equal.
      if ((object)tempSubquery.EntityRelationLink != (object)this.EntityRelationLink)
        return false;

      return true;
    }

    /// <summary>
    /// Serves as hash function for a particular type.
    /// </summary>
    /// <returns>A hash code for the current <see cref="T:System.Object"/>.</returns>
    public override int GetHashCode() {
      // Combines the base hash with the link's hash, so subqueries that are equal by the rules
      // above hash alike.
      int hash = base.GetHashCode();
      // Integer addition may wrap around; that is harmless for a hash code.
      hash += this.EntityRelationLink.GetHashCode();
      return hash;
    }

    #endregion
  }
}
