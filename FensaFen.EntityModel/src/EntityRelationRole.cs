using System;
using System.Collections.Generic;
using FensaFen.Core;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Only members marked DataMember cross the wire; EntityType and Properties travel through the
  /// wrapper and surrogate members below.
  /// </summary>
  [DataContract]
  public class EntityRelationRole {

    #region EntityRelationRole properties

    internal EntityRelationRole(EntityRelation relation, QueryDirection direction, Type entityType,
      DataEntityProperty[] properties, Multiplicity multiplicity, OnDeleteMode onDeleteMode,
      EntityReferenceStrategy referenceStrategy) {

      // Relations configured through properties need at least one, since the key-based principal
      // and dependent checks look at them.
      if (properties.Length == 0)
        throw new ArgumentException("Properties must have at least one element", "properties");

      EntityRelation = relation;
      QueryDirection = direction;
      EntityType = entityType;
      Properties = properties;
      Multiplicity = multiplicity;
      OnDeleteMode = onDeleteMode;
      ReferenceStrategy = referenceStrategy;
    }


    internal EntityRelationRole(EntityRelation relation, QueryDirection direction,
      Type entityType, 
      Multiplicity multiplicity, OnDeleteMode onDeleteMode, 
      EntityReferenceStrategy referenceStrategy) {

      EntityRelation = relation;
      QueryDirection = direction;
      EntityType = entityType;
      // The constructor without properties gives an empty array so later Any calls return false
      // instead of throwing.
      Properties = new DataEntityProperty[] { };
      Multiplicity = multiplicity;
      OnDeleteMode = onDeleteMode;
      ReferenceStrategy = referenceStrategy;
    }

    private string _relationPropertyName;
    private EntityRelationLink _link;
    private bool? _isImplicitDeleteCascade;
    private ReadOnlyCollection<Type> _entitySubtypes;

    internal void UpdateOnDeleteMode() {

      // This role counts as a foreign key role only when the other role's properties include part
      // of its key.
      var isForeignKeyRole = OtherRole.Properties.Any(p => p.IsPartOfKey);
      if (isForeignKeyRole &&
        EntityRelationRefConstraint == EntityRelationRefConstraint.Principal &&
        OtherRole.Multiplicity == Multiplicity.ZeroOrOne) {
        // Only ever raises the mode to Cascade; a mode set otherwise is left as is when the rule
        // does not apply.
        OnDeleteMode = OnDeleteMode.Cascade;
      }
    }

    /// <summary>
    /// Defines the EntityRelation that this role is a member of.
    /// </summary>
    [DataMember]
    public EntityRelation EntityRelation { get; internal set; }

    /// <summary>
    /// The entity type on this role.
    /// </summary>
    public Type EntityType { get; internal set; }

    /// <summary>
    /// Type is not serialized directly, so it travels as a type wrapper and is restored into
    /// EntityType on deserialization.
    /// </summary>
    [DataMember]
    internal ITypeWrapper EntityTypeWrapper {
      get {
        // A new wrapper is built on every read.
        return WrapperFns.CreateTypeWrapper(EntityType);
      }
      set {
        // A null wrapper during deserialization would throw here.
        EntityType = value.Type;
      }
    }

    /// <summary>
    /// The relation property on this EntityType, based on traversal of the associated PropertyMetadata. 
    /// This will usually be same as the original property configured through the relation process.
    /// However, when both source and destintation entity types exist on both roles, then one will be the
    /// configured property, the other will be a new, auto generated, property. See 
    /// <see cref="EntityMetadataStore.IsPopulating"/> for more on populating.
    /// </summary>
    public string RelationPropertyName {
      get {
        // Resolved on first read and cached, because it depends on metadata that is read through
        // the other role.
        if (_relationPropertyName == null)
          _relationPropertyName = EntityRelation.GetRelationPropertyName(OtherRole.EntityType, QueryDirection);
        return _relationPropertyName;
      }
    }

    /// <summary>
    /// If this EntityRelation was configured through a property, then this property will 
    /// be defined. 
    /// </summary>
    public DataEntityProperty[] Properties { get; internal set; }

    /// <summary>
    /// Properties travel as surrogates and are rebuilt after deserialization, replacing the whole
    /// array.
    /// </summary>
    [DataMember]
    internal DataEntityPropertySurrogate[] PropertySurrogates {
      get {
        return Properties
          .Select(p => SurrogateHelper.Get(p, x => new DataEntityPropertySurrogate(x)))
          .ToArray();
      }

      set {
        Properties = value
          .Select(sur => sur.ToDataEntityProperty())
          .ToArray();
      }
    }

    /// <summary>
    /// The multiplicity of the roles's relationship.
    /// </summary>
    [DataMember]
    public Multiplicity Multiplicity { get; internal set; }
    /// <summary>
    /// The default deletion cascade mode for the EntityType on this Role.
    /// </summary>
    [DataMember]
    public OnDeleteMode OnDeleteMode { get; internal set; }

    /// <summary>
    /// Whether deleting an entity of the Principal Entity type for this role, that isn't
    /// itself related to another Principal, should automatically cascade.
    /// </summary>
    public bool IsImplicitDeleteCascade {
      get {
        // Cached once; later metadata changes to either role are not reflected.
        if (!_isImplicitDeleteCascade.HasValue) {
          var isPrincipal = EntityRelationRefConstraint == EntityRelationRefConstraint.Principal;
          _isImplicitDeleteCascade = isPrincipal && OtherRole.Properties.Any(p => p.IsPartOfKey);
        }
        return _isImplicitDeleteCascade.Value;
      }
    }

    /// <summary>
    /// How do go about fetching the the related entities on this role.
    /// </summary>
    [DataMember]
    public EntityReferenceStrategy ReferenceStrategy { get; set; }

    /// <summary>
    /// The query direction to use when fetching entities on this role.
    /// </summary>
    [DataMember]
    public QueryDirection QueryDirection { get; internal set; }

    /// <summary>
    /// The other role related to this role, i.e. the immediate complement.
    /// </summary>
    public EntityRelationRole OtherRole { 
      get {
        // Roles are paired by direction, so the complement is the role for the opposite direction;
        // this needs EntityRelation to be set.
        var dir = (QueryDirection == QueryDirection.ToRole1 ? QueryDirection.ToRole2 : QueryDirection.ToRole1);
        return EntityRelation.GetRole(dir);
      }
    }

    /// <summary>
    /// The link for this role's relation and query direction.
    /// </summary>
    public EntityRelationLink Link {
      get {
        // Created once and reused, so callers comparing links by reference see one instance per
        // role.
        if (_link == null) _link = new EntityRelationLink(EntityRelation, QueryDirection);
        return _link;
      }
    }

    /// <summary>
    /// This can be used to identify whether an EntityRelationRole represents a "principal end" or "dependent end" 
    /// for an entity relation. In a one-to-one relationship, the principal end is the the entity for
    /// which the foreign key is also the primary key, and the dependent end is the other; in a one-to-zero-or-one
    /// relationship the "one" end is the principal end. In a one-to-many 
    /// relationship or many-to-many relationship the "many" end is always considered to be the dependent end. 
    /// In zero-to-many it doesn't matter. If the multiplicity is the same, and the foreign key is given by the 
    /// primary key of this entity type, it is principal, otherwise it is dependent.
    /// </summary>
    public EntityRelationRefConstraint EntityRelationRefConstraint {
      get {
        var otherM = OtherRole.Multiplicity;
        var thisM = Multiplicity;
				// This first call's result is discarded; the branches below decide the constraint.
				GetRefConstraintBasedOnKeyProperties();
        // Equal many-side multiplicities, for example Many to Many, cannot be split by
        // multiplicity, so key properties decide.
        if (thisM == Multiplicity.ZeroOrMore || thisM == Multiplicity.Many) {
					// could still be either - look for any forign key.
          if (otherM == thisM) return GetRefConstraintBasedOnKeyProperties();
        }
        // With differing multiplicities the Many end is dependent and the other end principal, and
        // ZeroOrMore ranks below Many.
        if (thisM == Multiplicity.Many) return EntityRelationRefConstraint.Dependent;
				if (otherM == Multiplicity.Many) return EntityRelationRefConstraint.Principal;
				if (thisM == Multiplicity.ZeroOrMore) return EntityRelationRefConstraint.Principal;
				if (otherM == Multiplicity.ZeroOrMore) return EntityRelationRefConstraint.Dependent;
				// One with ZeroOrOne: the required One end is principal and the optional end dependent.
				if (thisM == Multiplicity.One && otherM == Multiplicity.ZeroOrOne) return EntityRelationRefConstraint.Principal;
				if (thisM == Multiplicity.ZeroOrOne && otherM == Multiplicity.One) return EntityRelationRefConstraint.Dependent;
				// Left for pairs of equal multiplicity such as One with One, where the key
				// properties decide.
				return GetRefConstraintBasedOnKeyProperties();
      }
    }

    /// <summary>
    /// A list of subtypes that can be used with this role. This will always at least contain
    /// the <see cref="EntityType"/>. 
    /// <para>Returned collection is read-only.</para>
    /// </summary>
    public ReadOnlyCollection<Type> EntitySubtypes {
      get {
        if (_entitySubtypes == null) {
          // Computed once and cached; the list starts with the role's own entity type.
          _entitySubtypes = EntityMetadataStore.Instance.GetSelfAndSubtypes(EntityType).ToList().AsReadOnly();
        }
        return _entitySubtypes;
      }
    }
    #endregion

    #region Overrides
    /// <summary>
    /// Evaluates equality between two objects based on type traversed, source entity type, and direction.
    /// </summary>
    /// <param name="obj">The object to compare this EntityRelationRole with.</param>
    /// <returns>True if Type, PropertyName, and Direction are equal. </returns>
    public override bool Equals(object obj) {
      if (obj == (object)this) return true;
      EntityRelationRole that = obj as EntityRelationRole;
      if (that == null) return false;
      // EntityType takes part in equality but not in the hash code; equal roles still hash equally
      // because the hash uses a subset of the compared fields.
      return (EntityRelation.RelationName.Equals(that.EntityRelation.RelationName))
        && EntityType == that.EntityType
        && QueryDirection == that.QueryDirection
        && Multiplicity == that.Multiplicity;
    }
    /// <summary>
    /// The hashcode for the EntityRelationRole.
    /// </summary>
    /// <returns>See summary</returns>
    public override int GetHashCode() {
      // XOR of three fields; roles that differ only by entity type share a hash.
      int h = EntityRelation.RelationName.GetHashCode() ^ QueryDirection.GetHashCode()
        ^ Multiplicity.GetHashCode();
      return h;
    }
    #endregion

    #region Private

    private EntityRelationRefConstraint GetRefConstraintBasedOnKeyProperties() {
      // A role whose properties hold part of the key, facing a role whose properties do not, is
      // principal.
      if (Properties.Any(p => p.IsPartOfKey)) {
        if (!OtherRole.Properties.Any(p => p.IsPartOfKey)) {
          return EntityRelationRefConstraint.Principal;
        }
      }
      // The reverse case makes it dependent; when both or neither side holds key properties the
      // choice falls to role order.
      if (!Properties.Any(p => p.IsPartOfKey)) {
        if (OtherRole.Properties.Any(p => p.IsPartOfKey)) {
          return EntityRelationRefConstraint.Dependent;
        }
      }
      return GetArbitraryRefConstraint();

    }

    private EntityRelationRefConstraint GetArbitraryRefConstraint() {
      // essentially you could swap the nav property between R1 and R2 for an entity relation
      // with multiplicities like many:many, or zeroOrMany:zeroOrMany, just by swapping the direction
      // of the relationship. Because this is so arbitrary we just elect R1 as principal as is done
      // in Entity Framework.
      return (this == EntityRelation.Role1 ? EntityRelationRefConstraint.Principal : EntityRelationRefConstraint.Dependent);
    }
    #endregion
  }
}
