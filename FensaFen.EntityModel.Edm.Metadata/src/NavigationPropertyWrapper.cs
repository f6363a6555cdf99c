/*
 * Wraps one EF navigation property under its owning EntityTypeWrapper. It finds the association
 * through the CSDL wrapper's AssociationTypes list, along with the target entity type, the
 * direction within the association and the name of the opposite navigation property. It classifies
 * the property as scalar, nullable or read-only from the multiplicity of the target end. Custom
 * attribute values come through the base class helpers, and AttributesToSuppress is read once and
 * cached.
 */
using System;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class NavigationPropertyWrapper : BaseMetadataWrapper, IPropertyWrapper {

    public NavigationPropertyWrapper(EntityTypeWrapper parent, NavigationProperty property) : base(parent, property) {

    }

    public string InversePropertyName {
      get {
        var name = string.Empty;
        // Takes the entity type at this property's target end and collects that type's navigation
        // properties that point back at this property's source end, matched by end name only. One
        // match gives its name. Several matches are narrowed to the one in the same relationship.
        // No match leaves an empty string. Example: for Order.Customer, the search looks on
        // Customer for a property targeting the "Order" end, such as Orders.
        var toType = AssociationType.AssociationEndMembers.Where(m => m.Value.Name == Value.ToEndMember.Name).First().EntityType;
        if(toType.NavigationProperties.Count() > 0) {
          var inverseProps = toType.NavigationProperties
            .Where(prop => prop.Value.ToEndMember.Name == Value.FromEndMember.Name);
          if(inverseProps.Count() > 0) {
            if(inverseProps.Count() == 1) {
              name = inverseProps.First().Name;
            } else {
              name = inverseProps
              .Where(prop => prop.Value.RelationshipType == Value.RelationshipType)
              .First().Name;
            }
          }
        }
        return name;
      }
    }

    public NavigationProperty Value {
      get { return (NavigationProperty)WrappedItem; }
    }

    public string Name {
      get { return Value.Name; }
    }

    public EntityTypeWrapper ParentEntityType {
      get { return (EntityTypeWrapper)Parent; }
    }

    public bool IsDeclaredOnParent {
      get { return IsDeclaredOn(((EntityTypeWrapper)Parent).Value); }
    }

    public AccessType Accessibility {
      get { return AccessType.GetLeastRestrictive(AccessibilityForGet, AccessibilityForSet); }
    }

    public AccessType AccessibilityForGet {
      get { return MetadataHelper.GetGetterAccess(Value); }
    }

    public AccessType AccessibilityForSet {
      get { return MetadataHelper.GetSetterAccess(Value); }
    }

    public DocumentationWrapper Documentation {
      get { return new DocumentationWrapper(this, Value.Documentation); }
    }

    public EntityTypeWrapper ToEntityType {
      get {
        // Builds a new wrapper parented to the CSDL wrapper on each access.
        return new EntityTypeWrapper(Csdl, Value.ToEndMember.GetEntityType());
      }
    }

    public AssociationTypeWrapper AssociationType {
      get {
        var targetAssocType = (AssociationType)Value.RelationshipType;
        // Linear search over all association wrappers. First() throws if the relationship is not
        // in the list.
        return GetParent<CsdlWrapper>().AssociationTypes.Where(at => at.Value == targetAssocType).First();
      }
    }

    public string AssociationDirection {
      get {
        // The result is "ToRole1" when this property navigates to the association's first end, and
        // "ToRole2" for every other case.
        if(AssociationType.Role1End.Value == Value.ToEndMember) {
          return "ToRole1";
        } else {
          return "ToRole2";
        }
      }
    }

    public bool IsScalar {
      get {
        // Multiplicity 0..1 or 1 means a single reference, and Many means a collection. IsReadOnly
        // is the inverse, so collection properties count as read-only. IsNullable is true only for
        // 0..1.
        return Value.ToEndMember.RelationshipMultiplicity == RelationshipMultiplicity.ZeroOrOne ||
               Value.ToEndMember.RelationshipMultiplicity == RelationshipMultiplicity.One;
      }
    }

    public bool IsNullable {
      get {
        return Value.ToEndMember.RelationshipMultiplicity == RelationshipMultiplicity.ZeroOrOne;
      }
    }

    public bool IsReadOnly {
      get {
        return !IsScalar;
      }
    }

    internal bool IsDeclaredOn(StructuralType stype) {
      return Value.DeclaringType == stype;
    }

    #region Extension Attributes 

    public string Tag {
      get {
        return GetAttributeAsString(Value, IBConstants.Tag.AttributeName, String.Empty);
      }
    }

    public BindableMode BindableMode {
      get {
        return GetAttributeAsEnumClass<BindableMode>(Value, IBConstants.BindableMode.AttributeName, BindableMode.Default);
      }
    }

    public bool IsCollectionReadOnly {
      get {
        return GetAttributeAsBool(Value, "IsCollectionReadOnly", false);
      }
    }

    public string DisplayName {
      get {
        return GetAttributeAsString(Value, "DisplayName", Name);
      }
    }

    /// <summary>
    /// -1 marks "not read yet". The first get caches the attribute value, and a set overrides it.
    /// </summary>
    private AttributeType _attributesToSuppress = (AttributeType) (-1);
    public AttributeType AttributesToSuppress {
      get {
        if (_attributesToSuppress == (AttributeType) (-1)) {
          _attributesToSuppress = GetAttributeAsEnum<AttributeType>(Value, "AttributesToSuppress", AttributeType.None);
        }
        return _attributesToSuppress;
      }
      set {
        _attributesToSuppress = value;
      }
    }

    #endregion

  }
}
