/*
 * Wraps one EDM property for code generation and answers questions about it: name, type kind,
 * accessibility, key, nullability, concurrency, store generation and values of custom attributes.
 * Most answers come from MetadataHelper or the base class attribute helpers, working on the
 * EdmProperty held in WrappedItem. The parent is expected to be an EntityOrComplexTypeWrapper.
 * When that parent is an EntityTypeWrapper, the parent's navigation properties are searched for a
 * foreign key link. DbColumnName goes through the EDMX mapping service from the conceptual
 * property to its mapping entry. The foreign key lookup and AttributesToSuppress are cached per
 * wrapper instance.
 */
using System;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class EdmPropertyWrapper : BaseMetadataWrapper, IPropertyWrapper {

    public EdmPropertyWrapper(EntityOrComplexTypeWrapper parent, EdmProperty property) : base(parent, property) {

    }

    public EdmProperty Value {
      get { return (EdmProperty) WrappedItem; }
    }

    /// <summary>
    /// Gets the name of this property.
    /// </summary>
    public string Name {
      get { return Value.Name; }
    }

    /// <summary>
    /// Determines whether this Property is declared on the Structural Type that owns it.
    /// </summary>
    public bool IsDeclaredOnParent {
      // Compares the property's declaring type with the parent's type, so this is false when the
      // property is declared on a base type of the parent.
      get { return IsDeclaredOn(((EntityOrComplexTypeWrapper)Parent).Value); }
    }

    public EntityOrComplexTypeWrapper ParentType {
      get { return (EntityOrComplexTypeWrapper)Parent; }
    }

    /// <summary>
    /// Returns the first of the parent entity's navigation properties whose dependent (foreign key)
    /// properties include this property, or null. A complex-type parent has no navigation
    /// properties, so it returns null before the cache flag is set and is checked again on every
    /// call.
    /// </summary>
    public NavigationPropertyWrapper FkNavigationProperty {
      get {
        if (!_navPropFetched) {
          var entityType = Parent as EntityTypeWrapper;
          if(entityType == null) return null;
          _navProp = entityType.NavigationProperties
            .Where(np => np.Value.GetDependentProperties().Contains(Value))
            .FirstOrDefault();
          _navPropFetched = true;
        }

        return _navProp;
      }
    }

    /// <summary>
    /// This flag is needed because null is a valid cached result: it tells "not looked up yet"
    /// apart from "looked up and nothing matched".
    /// </summary>
    private bool _navPropFetched = false;
    private NavigationPropertyWrapper _navProp;

    private void CodeSecondOneToOneRelationshipAttribute(EntityTypeWrapper entityType) {
      var nps = entityType.NavigationProperties.Where(np =>
                                            np.AssociationType.Role1End.RelationshipMultiplicity == RelationshipMultiplicity.ZeroOrOne
                                            && np.AssociationType.Role2End.RelationshipMultiplicity == RelationshipMultiplicity.One
                                          );
      _navProp = nps.Where(np => np.AssociationDirection == "ToRole1").FirstOrDefault();
    }

    public AccessType Accessibility {
      // The property as a whole is given the less restrictive of its getter and setter access.
      get { return AccessType.GetLeastRestrictive(AccessibilityForGet, AccessibilityForSet); }
    }

    public AccessType AccessibilityForGet {
      get { return MetadataHelper.GetGetterAccess(Value); }
    }

    public AccessType AccessibilityForSet {
      get { return MetadataHelper.GetSetterAccess(Value); }
    }

    public DocumentationWrapper Documentation {
      // A new wrapper is built on each access. Its Summary and LongDescription return empty
      // strings when the property has no Documentation.
      get { return new DocumentationWrapper(this, Value.Documentation); }
    }

    public object DefaultValue {
      get { return Value.DefaultValue; }
    }

    public bool IsNullable {
      get { return MetadataHelper.IsNullable(Value); }
    }

    public bool IsComplexType {
      get { return MetadataHelper.IsComplexType(Value); }
    }

    public bool IsPrimitiveType {
      get { return MetadataHelper.IsPrimitiveType(Value); }
    }

    public bool IsEnumType {
      get {return MetadataHelper.IsEnumType(Value); }
    }

    public bool IsValueType {
      get { return MetadataHelper.IsValueType(Value); }
    }

    public bool IsStringType {
      get {
        // Complex and enum types are not PrimitiveType, so they give false. Only the String
        // primitive kind gives true.
        var pt = Value.TypeUsage.EdmType as PrimitiveType;
        if (pt == null) return false;
        return pt.PrimitiveTypeKind == PrimitiveTypeKind.String;
      }
    }

    public bool IsRefType {
      get { return MetadataHelper.IsRefType(Value); }
    }

    public bool IsPartOfKey {
      get { return MetadataHelper.IsPartOfKey(Value); }
    }

    public int? MaxLength {
      get { return MetadataHelper.GetMaxLength(Value); }
    }

    public ConcurrencyMode ConcurrencyMode {
      get { return MetadataHelper.GetConcurrencyMode(Value); }
    }

    public StoreGeneratedPattern StoreGeneratedPattern {
      get { return MetadataHelper.GetStoreGeneratedPattern(Value); }
    }

    public bool IsStoreGenerated {
      // Any pattern other than None counts, that is Identity or Computed.
      get { return (StoreGeneratedPattern != StoreGeneratedPattern.None); }
    }

    internal bool IsDeclaredOn(StructuralType stype) {
      return Value.DeclaringType == stype;
    }

    public string DbColumnName {
      get {
        // The parent type's name is qualified as "Namespace.Name", for example "Model.Customer".
        // It is paired with this property's Name to find the CSDL entry, which then leads to the
        // MSL mapping. The result is null when there is no MSL entry.
        EdmxMappingService mappingService = this.Edmx.MappingService;
        StructuralType typeInPS = ParentType.Value;
        string parentType = typeInPS.NamespaceName + "." + typeInPS.Name;
        EdmxQName itemInCSDL = mappingService.GetCsdlProperty(parentType, Name);
        EdmxQName itemInMSL = mappingService.GetMslProperty(itemInCSDL);
        return itemInMSL != null ? itemInMSL.PropertyName : null;
      }
    }

    /// <summary>
    /// This flag is not read from metadata. It stays false until a caller sets it.
    /// </summary>
    public bool IsReadOnly { get; set; }

    #region Extension Attributes 

    public string Tag {
      get {
        return GetAttributeAsString(Value, IBConstants.Tag.AttributeName, String.Empty);
       }
    }

    public ConcurrencyStrategy ConcurrencyStrategy {
      get {
        // An explicit attribute value is returned as is. If the lookup returns null, the strategy
        // is derived from ConcurrencyMode instead: None gives ConcurrencyStrategy.None, and Fixed
        // gives ClientImplemented.
        var strategy = GetAttributeAsEnumClass<ConcurrencyStrategy>(Value, IBConstants.ConcurrencyStrategy.AttributeName, ConcurrencyStrategy.Default);
        if (strategy == null) {
          var stg = (ConcurrencyMode == ConcurrencyMode.None) ? ConcurrencyStrategy.None : ConcurrencyStrategy.ClientImplemented;
          return stg;
        } else {
          return strategy;
        }
      }
    }

    public BindableMode BindableMode {
      get {
        return GetAttributeAsEnumClass<BindableMode>(Value, IBConstants.BindableMode.AttributeName, BindableMode.Default);
      }
    }

    public string DisplayName {
      get {
        // The property Name is passed as the fallback, so a property without the attribute
        // displays under its own name.
        return GetAttributeAsString(Value, "DisplayName", Name);
      }
    }

    /// <summary>
    /// -1 is not a real flag value; it marks "not read yet". The first get reads the attribute and
    /// caches it. A set replaces the cached value, so the attribute is not read again afterwards.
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
