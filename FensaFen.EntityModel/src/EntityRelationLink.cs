using System;
using System.Linq;
using System.Reflection;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Describes a directional path from one end of an EntityRelation to another.
  /// </summary>
  public class EntityRelationLink {
    private EntityRelation _entityRelation;
    private QueryDirection _queryDirection;

    /// <summary>
    /// Create an EntityRelationLink for the specified EntityRelationnship and QueryDirection.
    /// </summary>
    /// <param name="pEntityRelation"></param>
    /// <param name="pQueryDirection"></param>
    /// <returns></returns>
    public static EntityRelationLink From(EntityRelation pEntityRelation, QueryDirection pQueryDirection) {
      // Any direction other than ToRole1 maps to the Role2 link.
      if (pQueryDirection == QueryDirection.ToRole1) {
        return pEntityRelation.ToRole1Link;
      } else {
        return pEntityRelation.ToRole2Link;
      }
    }

    /// <summary>
    /// Get an EntityRelationLink given a relation name and a query direction.
    /// </summary>
    /// <param name="entityRelationName"></param>
    /// <param name="queryDirection"></param>
    /// <returns>Null will be returned if an EntityRelation is not found.</returns>
    public static EntityRelationLink From(string entityRelationName, QueryDirection queryDirection) {
      // The relation name must be fully qualified, because this lookup uses the full name.
      var er = EntityMetadataStore.Instance.GetEntityRelation(entityRelationName, (Assembly)null);
      if (er == null) return null;
      if (queryDirection == QueryDirection.ToRole1) {
        return er.ToRole1Link;
      } else {
        return er.ToRole2Link;
      }
    }

    /// <summary>
    /// Create an EntityRelationLink for an EntityRelation that is known to the EntityMetadataStore.Instance.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="relationalPropertyName"></param>
    /// <returns></returns>
    public static EntityRelationLink From(Type type, string relationalPropertyName) {
      foreach (var er in EntityMetadataStore.Instance.GetEntityRelations(type)) {
        // Given the entity on one end, the property name lives on the opposite role, so a match on
        // Role2's name yields the link toward Role2.
        if (er.Role1.EntityType == type &&
            er.Role2.RelationPropertyName == relationalPropertyName) {
          return er.ToRole2Link;

        }
        // Checked as well as the first test, so a self-referencing relation where both roles have
        // the same type can match either end.
        if (er.Role2.EntityType == type && 
            er.Role1.RelationPropertyName == relationalPropertyName) {
          return er.ToRole1Link;
        }
      }
      return null;
    }

    /// <summary>
    /// A unique name for this EntityRelationLink.
    /// </summary>
    public string UniqueName {
        // Suffix "1" or "2" names the target role, for example "Sales.Model.OrderLines:2".
        get { return EntityRelation.RelationName + ":" + ((QueryDirection == QueryDirection.ToRole1) ? "1" : "2"); }
    }

    /// <summary>
    /// Returns the EntityRelation associated with this EntityRelationLink.
    /// </summary>
    public EntityRelation EntityRelation {
      get { return _entityRelation; }
    }

    /// <summary>
    /// NavigationEntityProperty that represents the target entities for 'ToRole' this EntityRelationLink
    /// </summary>
    public NavigationEntityProperty ToNavigationEntityProperty { get; internal set; }
    
    /// <summary>
    /// Returns true if cascade deletes should be performed.
    /// </summary>
    public bool ShouldCascadeDeletes {
        // Cascading depends on the role being navigated from, not on the target role.
        get { return (this.FromRole.OnDeleteMode == OnDeleteMode.Cascade) ||
                     this.FromRole.IsImplicitDeleteCascade; }
    }

    /// <summary>
    /// Returns the QueryDirection of this EntityRelationLink.
    /// </summary>
    public QueryDirection QueryDirection {
      get { return _queryDirection; }
    }

    /// <summary>
    /// Returns the FromRole of the relation associated with this EntityRelationLink.
    /// </summary>
    public EntityRelationRole FromRole {
      get {
        // The from role is always the role opposite the direction of travel.
        if (_queryDirection == QueryDirection.ToRole1) {
          return _entityRelation.Role2;
        } else {
          return _entityRelation.Role1;
        }
      }
    }

    /// <summary>
    /// Returns the ToRole of the relation associated with this EntityRelationLink.
    /// </summary>
    public EntityRelationRole ToRole {
      get {
        if (_queryDirection == QueryDirection.ToRole1) {
          return _entityRelation.Role1;
        } else {
          return _entityRelation.Role2;
        }
      }
    }

    /// <summary>
    /// Returns true if the relationship from this EntityRelationLink is to an scalar value.
    /// </summary>
    public bool IsScalar {
      get {
        // Multiplicity is tested as a bit flag, so any value that includes the Many bit counts as
        // non-scalar.
        return ((ToRole.Multiplicity & Multiplicity.Many) == 0);
      }
    }

    /// <summary>
    /// Returns the EntityRelationLink going in the other direction.
    /// </summary>
    /// <returns></returns>
    public EntityRelationLink GetInverse() {
      if (QueryDirection == QueryDirection.ToRole1) {
        return _entityRelation.ToRole2Link;
      } else {
        return _entityRelation.ToRole1Link;
      }
    }

    internal EntityRelationLink(EntityRelation entityRelation, QueryDirection queryDirection) {
      _entityRelation = entityRelation;
      _queryDirection = queryDirection;
    }

    /// <summary>
    /// Tests the specified object for equality with this EntitRelationLink.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object obj) {
      if ((this == obj)) return true;
      var other = obj as EntityRelationLink;
      if (other == null) return false;
      // Two links are equal when they share the same relation name and the same direction,
      // regardless of instance.
      return 
        other.EntityRelation.Equals(_entityRelation) &&
        other.QueryDirection.Equals(_queryDirection);
    }

    /// <summary>
    /// Returns the hashcode for this EntityRelationLink.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() {
      return _entityRelation.GetHashCode() ^ _queryDirection.GetHashCode();
    }

    /// <summary>
    /// Retuns the message in string format.
    /// </summary>
    /// <returns></returns>
    public override string ToString() {
      return _entityRelation.ToString() + " : " + ((QueryDirection == QueryDirection.ToRole1) ? "ToRole1" : "ToRole2");
    }
  }
}
