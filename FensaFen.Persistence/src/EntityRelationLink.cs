namespace FensaFen.Persistence {
  using System;

  /// <summary>
  /// Defines a specific link between two <see cref="Entity"/> classes.
  /// </summary>
  /// <remarks>  
  /// At its most basic an EntityRelationLink defines the relationship between a 'parent' <see cref="Entity"/> 
  /// and 'child' Entity through a specific <see cref="EntityRelation"/>.  
  /// To define the relationship between a parent entity and its child entity an EntityRelation specifies 
  /// one or more matching columns on each side of the relationship.  
  /// <para></para>
  /// For example, 
  /// imagine two business entities Customer and Order with fields CustomerID and OrderID respectively.  
  /// Also imagine that a foreign key relationship exists between Customer.CustomerID and Order.CustomerID.  
  /// The latter column (Order.CustomerID) is a field that fundamentally <i>belongs</i> to the Order Entity.
  /// It is an attribute of an order as much as the <i>OrderID</i>. Yet, Order does not depend on this value 
  /// to define itself in the same way that it depends on <i>OrderID</i> to define itself.
  /// <para></para>
  /// When defining the relationship between Customer and Order, the fact that Order.CustomerID should be
  /// considered <i>part of</i> or <i>belong to</i> the Order Entity is indicated by choosing Customer.CustomerID as
  /// the 'parent' column and Order.CustomerID as the 'child' column.
  /// <para></para>
  /// <see cref="EntityManager"/> offers great flexibility regarding this relationship. It allows you to:
  /// <list type="bullet">
  /// <item><description>query for collections of Customers given a single Order</description></item>
  /// <item><description>query for collections of Orders given a single Customer</description></item>
  /// </list>
  /// Note that two EntityRelationLinks are required to make this possible, one for querying from Orders to Customers 
  /// and the other for querying from Customers to Orders.  An EntityRelationLink defines the querying from one
  /// type of Entity to its related entity either up (i.e. parent) or down (i.e. child) the parent-child hierarchy, depending
  /// on the QueryDirection. 
  /// </remarks>
  [Serializable]
  public class EntityRelationLink {

    internal EntityRelationLink(EntityRelation pEntityRelation, QueryDirection pQueryDirection) {
      mEntityRelation = pEntityRelation;
      mQueryDirection = pQueryDirection;
    }

    /// <summary>
    /// Returns the underlying EntityRelation wrapped by this EntityRelationLink
    /// </summary>
    public EntityRelation EntityRelation {
      get { return mEntityRelation; }
    }

    /// <summary>
    /// Returns the direction of this EntityRelationLink (i.e. ToParent or ToChild) relative to the 
    /// <see cref="Entity"/> receiving a request to query using this EntityRelationLink
    /// </summary>
    public QueryDirection QueryDirection {
      get { return mQueryDirection; }
    }

    public Type FromType {
      get {
        // FromType is the side opposite the query direction. For a ParentQuery the query starts at
        // the child type and ends at the parent type.
        QueryDirection opposingDirection = (mQueryDirection == QueryDirection.ParentQuery) ? QueryDirection.ChildQuery : QueryDirection.ParentQuery;
        return mEntityRelation.GetEntityType(opposingDirection);
      }
    }

    public Type ToType {
      get { return mEntityRelation.GetEntityType(mQueryDirection); }
    }

    public EntityColumn[] FromColumns {
      get { return (mQueryDirection == QueryDirection.ParentQuery) ? mEntityRelation.ChildColumns : mEntityRelation.ParentColumns; }
    }

    public EntityColumn[] ToColumns {
      get { return (mQueryDirection == QueryDirection.ParentQuery) ? mEntityRelation.ParentColumns : mEntityRelation.ChildColumns; }
    }

    /// <summary>
    /// Static creator method.
    /// </summary>
    /// <param name="pEntityRelation"></param>
    /// <param name="pQueryDirection"></param>
    /// <returns></returns>
    public static EntityRelationLink From(EntityRelation pEntityRelation, QueryDirection pQueryDirection) {
      // This returns the cached link held by the relation, so repeated calls give the same
      // instance rather than a new one.
      return (pQueryDirection == QueryDirection.ParentQuery) ?
        pEntityRelation.ToParent : pEntityRelation.ToChild;
    }

    public static EntityRelationLink From(string pEntityRelationName, QueryDirection pQueryDirection) {
      EntityRelation entityRelation = EntityRelation.GetEntityRelation(pEntityRelationName);
      // This returns null when no relation has the given name. If several relations share the
      // name, the first one found is used.
      return entityRelation == null ? null :
        (pQueryDirection == QueryDirection.ParentQuery) ? entityRelation.ToParent : entityRelation.ToChild;
    }

    public static EntityRelationLink From(Type pType, string pRelationalPropertyName) {
      foreach (EntityRelation entityRelation in EntityRelation.GetEntityRelations(new Type[] { pType })) {
        // When a relation's parent and child are the same type, the parent-side check runs first,
        // so a matching child property name wins.
        if (entityRelation.ParentType == pType && entityRelation.ChildRelationPropertyName == pRelationalPropertyName) {
          return entityRelation.ToChild;
        } else if (entityRelation.ChildType == pType && entityRelation.ParentRelationPropertyName == pRelationalPropertyName) {
          return entityRelation.ToParent;
        }
      }
      return null;
    }

    public EntityRelationLink GetInverse() {
      // The inverse wraps the same relation with the opposite direction.
      return (QueryDirection == QueryDirection.ParentQuery) ? mEntityRelation.ToChild : mEntityRelation.ToParent;
    }

    public override string ToString() {
      return mEntityRelation.ToString() + " : " +
        ((this.QueryDirection == QueryDirection.ParentQuery) ? "ToParent" : "ToChild");
    }

    public override bool Equals(object pObject) {
      EntityRelationLink otherConnector = pObject as EntityRelationLink;
      if (otherConnector == null) return false;

      // Equality delegates to EntityRelation.Equals, so links over equal relations built
      // separately compare as equal.
      return (
        otherConnector.EntityRelation.Equals(mEntityRelation) &&
        otherConnector.QueryDirection.Equals(mQueryDirection)
        );
    }

    public override int GetHashCode() {
      return mEntityRelation.GetHashCode() ^ mQueryDirection.GetHashCode();
    }

    EntityRelation mEntityRelation;
    QueryDirection mQueryDirection;
  }
}
