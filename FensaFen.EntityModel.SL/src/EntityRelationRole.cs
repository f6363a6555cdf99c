using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Encapsulates metadata for an entity relation role. Each role is assigned a 
  /// unique name and permitted relational operators. Relation roles are extracted 
  /// from the underlying data source in external (non-EF) entity models.
  /// </summary>
  public class EntityRelationRole {

    /// <summary>
    /// Rejects an empty key-property array; the overload below is the only way to build a role
    /// without properties.
    /// </summary>
    internal EntityRelationRole(EntityRelation relation, QueryDirection direction, Type entityType, DataEntityProperty[] properties, 
      Multiplicity multiplicity, OnDeleteMode onDeleteMode, EntityReferenceStrategy referenceStrategy) {
      if (properties.Length == 0) {
        throw new ArgumentException("Properties must have at least one element", "properties");
      }
      EntityRelation = relation;
      QueryDirection = direction;
      this.EntityType = entityType;
      this.Properties = properties;
      this.Multiplicity = multiplicity;
      this.OnDeleteMode = onDeleteMode;
      this.ReferenceStrategy = referenceStrategy;
      // Subtypes come from the metadata store at construction, so types registered later are not
      // reflected until a new role is built.
      UpdateSubtypes();
    }

    internal EntityRelationRole(EntityRelation relation, QueryDirection direction, Type entityType,
      Multiplicity multiplicity, OnDeleteMode onDeleteMode, EntityReferenceStrategy referenceStrategy) {
      EntityRelation = relation;
      QueryDirection = direction;
      this.EntityType = entityType;
      this.Properties = new DataEntityProperty[] { };
      this.Multiplicity = multiplicity;
      this.OnDeleteMode = onDeleteMode;
      this.ReferenceStrategy = referenceStrategy;
      UpdateSubtypes();
    }

    private void UpdateSubtypes() {
      EntitySubtypes = EntityMetadataStore.Instance.GetSelfAndSubtypes(EntityType).ToList().AsReadOnly();
    }

    internal void UpdateOnDeleteMode() {
      // Needs OtherRole, so it can only run once both roles of the relation exist; it only ever
      // upgrades the mode to Cascade, never downgrades it.
      var otherHasProperties = OtherRole.Properties.Any(p => p.IsPartOfKey);
      if (otherHasProperties && this.EntityRelationRefConstraint == EntityRelationRefConstraint.Principal && OtherRole.Multiplicity == Multiplicity.ZeroOrOne) {
        this.OnDeleteMode = OnDeleteMode.Cascade;
      }
    }

    /// <summary>
    /// Returns the EntityRelation to which this role belongs.
    /// </summary>
    public EntityRelation EntityRelation { get; private set; }

    /// <summary>
    /// Type of entity in this role.
    /// </summary>
    public Type EntityType { get; private set; }

    /// <summary>
    /// Property on one side that forms the principal key.
    /// </summary>
    public String RelationPropertyName {
      get {
        if (_relationPropertyName == null) {
          // Cached on first read; the computed value is kept even if the relation changes later.
          _relationPropertyName = EntityRelation.GetRelationPropertyName(OtherRole.EntityType, QueryDirection);
        }
        return _relationPropertyName;
      }
    }
    private String _relationPropertyName;

    /// <summary>
    /// Property on one side that forms the dependent key.
    /// </summary>
    public DataEntityProperty[] Properties { get; private set; }

    /// <summary>
    /// Returns the Multiplicity of this role.
    /// </summary>
    public Multiplicity Multiplicity { get; private set; }

    /// <summary>
    /// OnDelete behavior for this role.
    /// </summary>
    public OnDeleteMode OnDeleteMode { get; private set; }

    /// <summary>
    /// True if this is Principal and the other role Properties are part of its key.
    /// </summary>
    public Boolean IsImplicitDeleteCascade {
      get {
        if (!_isImplicitDeleteCascade.HasValue) {
          var isPrincipal = this.EntityRelationRefConstraint == EntityRelationRefConstraint.Principal;
          // Memoized on first access, so it must not be read before the other role's properties
          // are final.
          _isImplicitDeleteCascade = isPrincipal && OtherRole.Properties.Any(p => p.IsPartOfKey);
        }
        return _isImplicitDeleteCascade.Value;
      }
    }
    private Boolean? _isImplicitDeleteCascade;
    

    /// <summary>
    /// Returns the Type plus any subtypes of the Type of this EntityRelationRole. 
    /// </summary>
    public ReadOnlyCollection<Type> EntitySubtypes { get; private set; }

    /// <summary>
    /// The default EntityReferenceOptions that should be applied to navigations for this navigation.
    /// This applies to arbitrary EntityRelationLinks and not just those that are navigations. If a
    /// navigation property has been loaded, this value will be overwritten by the value on the loaded navigation
    /// property.
    /// </summary>
    public EntityReferenceStrategy ReferenceStrategy { get; set; }

    /// <summary>
    /// Direction of this query.
    /// </summary>
    public QueryDirection QueryDirection { get; private set; }

    /// <summary>
    /// Returns the role in the opposite direction as determined by the QueryDirection property.
    /// </summary>
    public EntityRelationRole OtherRole {
      get {
        // Assumes exactly two directions: anything other than ToRole1 maps to ToRole1.
        var dir = (QueryDirection == QueryDirection.ToRole1) ? QueryDirection.ToRole2 : QueryDirection.ToRole1;
        return EntityRelation.GetRole(dir);
      }
    }

    /// <summary>
    /// Link from this role to the opposite direction.
    /// </summary>
    public EntityRelationLink Link {
      get {
        if (_link == null) {
          // Created once and reused, so repeated reads return the same link instance.
          _link = new EntityRelationLink(this.EntityRelation, this.QueryDirection);
        }
        return _link;
      }
    }
    private EntityRelationLink _link;
    
    /// <summary>
    /// The reference constraint for this relation. If not explicitly set, the same method used by 
    /// entity framework is used to determine this.
    /// </summary>
    public EntityRelationRefConstraint EntityRelationRefConstraint {
      get {
        
        // Recomputed on every access with no caching, unlike the other derived properties here.
        var otherMult = OtherRole.Multiplicity;

        // The result of this call is discarded; the key-property rule is only returned by the
        // branches below.
        GetRefConstraintBasedOnKeyProperties();
        // If mult is many or zero;
        if (this.Multiplicity == Multiplicity.ZeroOrOne || this.Multiplicity == Multiplicity.Many) {
          // If other mult is the same
          if (otherMult == this.Multiplicity) {
            // Do it based on key properties;
            return GetRefConstraintBasedOnKeyProperties();
          }
        }

        // Example: for Order(many) to Customer(one), the Order role is Dependent and the Customer
        // role is Principal.
        if (this.Multiplicity == Multiplicity.Many) {
          return EntityRelationRefConstraint.Dependent;
        } else if (otherMult == Multiplicity.Many) {
          return EntityRelationRefConstraint.Principal;
        } else if (this.Multiplicity == Multiplicity.ZeroOrOne) {
          // otherMult can only be ZeroOrOne or One
          return EntityRelationRefConstraint.Dependent;
        } else if (otherMult == Multiplicity.ZeroOrOne) {
          // this.Mult can only be One
          return EntityRelationRefConstraint.Principal;
        }
        // Reached only when both sides are One.
        return GetRefConstraintBasedOnKeyProperties();
      }
    }

    private EntityRelationRefConstraint GetRefConstraintBasedOnKeyProperties() {
      // The side whose properties are keys while the other side's are not is the Principal.
      if (Properties.Any(p => p.IsPartOfKey)) {
        if (!OtherRole.Properties.Any(p => p.IsPartOfKey)) {
          return EntityRelationRefConstraint.Principal;
        }
      }
      if (!Properties.Any(p => p.IsPartOfKey)) {
        if (OtherRole.Properties.Any(p => p.IsPartOfKey)) {
          return EntityRelationRefConstraint.Dependent;
        }
      }
      // A tie on keys falls back to role order, so the two roles always get opposite answers.
      return GetArbitraryRefConstraint();
    }

    // Called when can't determine based on other properties.
    private EntityRelationRefConstraint GetArbitraryRefConstraint() {
      // Reference comparison: Role1 is Principal and Role2 is Dependent.
      if (this == EntityRelation.Role1) {
        return EntityRelationRefConstraint.Principal;
      } else {
        return EntityRelationRefConstraint.Dependent;
      }
    }

  }
}
