using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  ///  Enhanced version of <see cref="EntityRelation"/> that holds a directional (QueryDirection) reference to an EntityRelation
  /// </summary>
  /// <remarks>
  /// The combination of an <see cref="EntityRelation" />and <see cref="QueryDirection" />
  /// combine to define a 'directional' link within an <see cref="EntityRelation" />. 
  /// The same EntityRelation
  /// can have two 'links' one that is used when querying from <see cref="EntityRelation.Role1"/> to <see cref="EntityRelation.Role2"/>, and 
  /// one when querying from <see cref="EntityRelation.Role2"/> to <see cref="EntityRelation.Role1"/>.  
  /// You will rarely, if ever, instantiate an EntityRelationLink within your own application
  /// since the EntityRelation and QueryDirection information is normally provided when you use the
  /// automatically generated Entity Model classes or use a navigation property.
  /// </remarks>
  public class EntityRelationLink {

    #region Statics
    /// <summary>
    /// Returns the appropriate directional link given the combination of an EntityRelation and QueryDirection.
    /// </summary>
    /// <example> 
    ///  var link = EntityRelationLink.From(entityRelation, QueryDirection.ToRole2);
    /// </example>
    /// <remarks>
    ///  same as entityRelation.GetRole(queryDirection).Link
    /// </remarks>
    public static EntityRelationLink From(EntityRelation pEntityRelation, QueryDirection pQueryDirection) {
      // Any direction other than ToRole1 gives the ToRole2 link.
      if (pQueryDirection == QueryDirection.ToRole1)
        return pEntityRelation.ToRole1Link;
      else
        return pEntityRelation.ToRole2Link;
    }

    /// <summary>
    /// Returns the appropriate directional link given the combination of an EntityRelation RelationName and 
    /// the QueryDirection.
    /// </summary>
    /// <example>
    ///  var link = EntityRelationLink.From(CustomersOrders, QueryDirection.ToRole2);
    /// </example>
    /// <remarks>
    ///  same as EntityRelation.GetEntityRelation(entityRelationName).ToRole2Link
    /// </remarks>
    public static EntityRelationLink From(string entityRelationName, QueryDirection queryDirection) {
      // The name may be fully qualified or short; see GetEntityRelation(string).
      var r = EntityRelation.GetEntityRelation(entityRelationName);
      if (r == null) return null;
      return (queryDirection == QueryDirection.ToRole1) ? r.ToRole1Link : r.ToRole2Link;
    }
    
    /// <summary>
    ///  Returns the link corresponding to the actual underlying relational path between two types using a property. 
    /// </summary>
    /// <example>
    ///  var link = EntityRelationLink.From(typeof(Customer), "Orders");
    /// </example>
    public static EntityRelationLink From(Type type, string relationalPropertyName) {
      // The declaring role's type must equal the given type exactly, so a subtype that finds the
      // relation in the map still returns null here. Use EntityRelation.GetEntityRelationLink for
      // a lookup that does not compare the role type.
      foreach (var r in EntityRelation.GetEntityRelations(type)) {
        if (r.Role1.EntityType == type && r.Role2.RelationPropertyName == relationalPropertyName)
          return r.ToRole2Link;
        else if (r.Role2.EntityType == type && r.Role1.RelationPropertyName == relationalPropertyName)
          return r.ToRole1Link;
      }
      return null;
    }
    #endregion

    private EntityRelation _entityRelation;
    private QueryDirection _queryDirection;

    /// <summary> Returns the associated <see cref="EntityRelation" />. </summary>
    public EntityRelation EntityRelation { get { return _entityRelation;} }

    /// <summary> Internal.  Returns the Linq Property referred to by this RelationLink. </summary>
    public NavigationEntityProperty ToNavigationEntityProperty { get; internal set; }

    /// <summary>
    /// Returns true if the underlying relation is an OnDeleteMode.Cascade or an OnDeleteMode.ImplicitCascade.
    /// </summary>
    /// 
    /// <remarks>
    /// This property can be useful because in most cases both the OnDeleteMode.CascadeDelete or 
    /// an OnDeleteMode.ImplicitCascade relation directives guarantee that deleting an entity on the
    /// 'from-side' of an <see cref="EntityRelation" /> will result in that entity's 'related' entities
    /// (on the 'to-side' of the relation) being deleted as well.  Determining whether a relation
    /// result in an 'implicit' cascade delete is sometimes difficult however - because that
    /// determination can involve knowledge of the 'other side' of the relation. This property
    /// does that evaluation for you - ignoring any relation that has an explicit or implicit 'cascade'
    /// setting on the 'from-side' of the relation. Usage of this property covers  99% of the cases 
    /// where 'CascadeDeletes' will occur.
    /// </remarks>
    public bool ShouldCascadeDeletes {
      get {
        // Reads the delete settings on the side being navigated from.
        return (FromRole.OnDeleteMode == OnDeleteMode.Cascade || FromRole.IsImplicitDeleteCascade);
      }
    }

    /// <summary>
    ///  Returns the QueryDirection information associated with  this relation link.  
    ///  Assume you have an EntityRelation named 'CustomersOrders', and that its two sides
    ///  are typed as 'Customer' and 'Order'.  You would typically access from one end to the otherr
    ///  by going through the 'Customer.Orders' (to-many) or 'Orders.Customer' (to-1) properties. 
    /// </summary>
    /// 
    /// <remarks>
    /// In the above example the 'Customer.Orders' NavigationEntityProperty would be a instance of 
    /// EntityRelationLink with a QueryDirection of 'ToRole2' because the query is going 
    /// from the 'Customer' role to the 'Order' role. The 'Orders.Customer' (to-1) NavigationProperty
    /// would be an instance of EntityRelationLink with a QueryDirection of 'ToRole1' because the 
    /// query is going from the 'Order' role to the 'Customer' role.
    /// </remarks>
    public QueryDirection QueryDirection { get { return _queryDirection; } }    

    /// <summary> 
    /// Returns the 'Role' instance corresponding to entity that this EntityRelationLink is
    /// queried 'from'. 
    /// </summary>
    public EntityRelationRole FromRole {
      // A ToRole1 link is navigated from Role2, and a ToRole2 link from Role1.
      get { return (_queryDirection == QueryDirection.ToRole1) ? _entityRelation.Role2 : _entityRelation.Role1; }
    }
    /// <summary>
    /// Returns the 'Role' instance corresponding to entity that this EntityRelationLink is
    /// queried 'to'. 
    /// </summary>
    public EntityRelationRole ToRole {
      get { return (_queryDirection == QueryDirection.ToRole1) ? _entityRelation.Role1 : _entityRelation.Role2; }
    }

    /// <summary>
    /// Returns true if the 'To' side of this relation link contains a Multiplicity 
    /// that is not 'many
    /// </summary>    
    public bool IsScalar {
      // Multiplicity is tested as a flag set, so any value carrying the Many bit is treated as
      // non-scalar.
      get { return (ToRole.Multiplicity & Multiplicity.Many) == 0; }
    }

    /// <summary>
    /// Gets the <see cref="EntityRelationLink" /> with the opposite <see cref="QueryDirection" />.
    /// </summary>
    /// <example>
    /// If <c>this.QueryDirection == QueryDirection.ToRole2</c> then <c> 
    /// this.GetInverse() == this.EntityRelation.ToRole1Link</c>.
    /// </example>
    public EntityRelationLink GetInverse() {
      return (this.QueryDirection == QueryDirection.ToRole1) ?
       _entityRelation.ToRole2Link : _entityRelation.ToRole1Link;
    }

    /// <summary>
    /// Returns a readable string representation of this instance.
    /// </summary>
    public override String ToString() {
      return _entityRelation.ToString() + " : " + ((QueryDirection == QueryDirection.ToRole1) ? "ToRole1" : "ToRole2");
    }

    internal EntityRelationLink(EntityRelation entityRelation, QueryDirection queryDirection) {
      _entityRelation = entityRelation;
      _queryDirection = queryDirection;
    }

    /// <summary>
    /// Checks for equality when compared to another object.
    /// </summary>
    /// <param name="obj">Object to check against this object for equality.</param>
    /// <returns>Returns 'true' if the the object passed in is equal to 
    /// this object.</returns>
    public override Boolean Equals(Object obj) {     
      // Equality is the relation name plus the direction, so links rebuilt after deserialization
      // compare equal to the originals.
      if (this == obj) return true;
      var other = obj as EntityRelationLink;
      if (other == null) return false;

      return (other.EntityRelation.Equals(this._entityRelation) && 
        other.QueryDirection.Equals(this._queryDirection));
    }

    /// <summary>
    /// Returns a HashCode for this entity.  
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() {
      int hashcode = _entityRelation.GetHashCode() ^ _queryDirection.GetHashCode();
      return hashcode;
    }
  }

  // serializable stand-in for an EntityRelationLink, restored by entity type and relation property name
  [DataContract]
  internal class EntityRelationLinkSurrogate {
    /// <summary>
    /// Before serialization only _link is set; after deserialization only _entityType and
    /// _relationPropertyName are set. The getters read _link and so require the link-built state.
    /// </summary>
    EntityRelationLink _link;
    Type _entityType;
    string _relationPropertyName;

    internal EntityRelationLinkSurrogate(EntityRelationLink link) {
      _link = link;
    }

    internal EntityRelationLink ToEntityRelationLink() {
      if (_link == null) {
        // The assembly is loaded first so the relation exists when a deserialized surrogate is
        // resolved in a fresh process.
        EntityRelation.InitializeEntityRelations(_entityType.Assembly);
        // May return null when no relation on that type uses the property name.
        _link = EntityRelation.GetEntityRelationLink(_entityType, _relationPropertyName);
      }
      return _link;
    }

    [DataMember]
    public ITypeWrapper FromEntityType {
      // Stores the from-side type; with the to-side property name this is the pair
      // GetEntityRelationLink searches on.
      get { return WrapperFns.CreateTypeWrapper(_link.FromRole.EntityType); }
      set { _entityType = value.Type; }
    }
    
    [DataMember]
    public string RelationPropertyName {
      get { return _link.ToRole.RelationPropertyName; }
      set { _relationPropertyName = value; }

    }
    
  }
}
