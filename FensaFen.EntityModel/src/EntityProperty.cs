using System;
using System.Linq;
using FensaFen.Core;
using FensaFen.Validation;
using System.Reflection;
using System.Collections.Generic;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Represents a property on an <see cref="IEntity" /> or <see cref="IComplexObject" /> type.
  /// </summary>
  public abstract partial class EntityProperty {
    /// <summary>
    /// The flag is separate from the cached field because a null lookup result is a valid answer,
    /// and without the flag a property with no matching PropertyInfo would be looked up by
    /// reflection on every access.
    /// </summary>
    private bool _propertyInfoCached;
    private PropertyInfo _propertyInfo;

    private EntityMemberMetadata _memberMetadata;

    private Func<Object, Object> _getFunc;
    private Action<Object, Object> _setFunc;

    /// <summary>
    /// Retrieves the value of the specified property on the specified entity.
    /// </summary>
    /// <param name="instance">The entity to use for value retrieval.</param>
    /// <returns>The retrieved value for the property.</returns>
    public abstract Object GetValue(Object instance);
    
    /// <summary>
    /// Sets the value of the specified property on the specified instance.
    /// </summary>
    /// <param name="instance">The instance to set the property on.</param>
    /// <param name="value">The value to set.</param>
    public abstract void SetValue(Object instance, Object value);

    /// <summary>
    /// Initializes an instance of the <see cref="EntityProperty"/> class.
    /// </summary>
    /// <param name="entityType">The type of the entity.</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="dataType">Type of the data.</param>
    /// <param name="isNullable">if set to <c>true</c> if the entity property is nullable.</param>
    protected EntityProperty(Type entityType, String propertyName, Type dataType, Boolean isNullable) {
      EntityType = entityType;
      Name = propertyName;
      DataType = dataType;
      IsNullable = isNullable;

      // EntityKind is computed once here, so a property's kind follows the declaring type and
      // never changes afterwards.
      EntityKind = GetEntityKind(EntityType);
    }
    
    /// <summary>
    /// The attribute data associated with the property.
    /// </summary>
    public EntityMemberMetadata MemberMetadata {
      get {
        // Once a PropertyInfo has been resolved, metadata is cached per member through
        // MemberMetadataMap. When none exists, NullInstance keeps callers off the null path, so
        // VerifierSetterOptions can always be read.
        if (_memberMetadata == null) {
          if (PropertyInfo != null) {
            _memberMetadata = (EntityMemberMetadata)MemberMetadataMap.Instance.GetMemberMetadata(
              PropertyInfo, mi => new EntityMemberMetadata(mi));
          } else {
            _memberMetadata = EntityMemberMetadata.NullInstance;
          }
        }
        return _memberMetadata;
      }
    }

    /// <summary>
    /// The type of the entity or complex object this property belongs to.
    /// </summary>
    public Type EntityType { get; protected set; }

    /// <summary>
    /// The property name.
    /// </summary>
    public String Name { get; protected set; }

    /// <summary>
    /// The type of the property.
    /// </summary>
    public Type DataType { get; protected set; }
    
    /// <summary>
    /// Whether the property type is nullable.
    /// </summary>
    public Boolean IsNullable { get; protected set; }

    /// <summary>
    /// Whether the property is readonly.
    /// </summary>
    public virtual Boolean IsReadOnly
    {
        get { return MemberInfoFns.IsPropertyReadOnly(this.PropertyInfo); }
    }

    /// <summary>
    /// The PropertyInfo associated with this EntityProperty.
    /// </summary>
    public PropertyInfo PropertyInfo
    {
        get {
            if (!_propertyInfoCached) {
              // DeclaredOnly means a property inherited from a base type is not found on a derived
              // EntityType. The lookup result is cached, so a null result here stays null for this
              // instance.
              _propertyInfo = ReflectionFns.GetProperty(EntityType, Name, 
                  BindingFlags.DeclaredOnly | 
                  BindingFlags.Instance | 
                  BindingFlags.Public | 
                  BindingFlags.NonPublic);
              _propertyInfoCached = true;
            }
            return _propertyInfo;
        }
    }

    /// <summary>
    /// Determines the entity kind based on the specified type.
    /// </summary>
    /// <param name="entityType">Type of the entity.</param>
    private static EntityKind GetEntityKind(Type entityType) {
      // Order matters: a type that implements both IEntity and IComplexObject is classified as
      // Entity. A type that implements neither falls through to UDT.
      if (typeof(IEntity).IsAssignableFrom(entityType)) {
            return EntityKind.Entity;
      } else if (typeof(IComplexObject).IsAssignableFrom(entityType)) {
        return EntityKind.ComplexObject;
      } else {
        return EntityKind.UDT;
      }
    }

    /// <summary>
    /// The kind of property: entity, complex object or user-defined type.
    /// </summary>
    protected EntityKind EntityKind { get; set; }

    /// <summary>Returns a System.String that represents the current System.Object.</summary>
    /// <returns>A System.String that represents the current System.Object.</returns>
    public override string ToString() {
        return String.Format("{0}.{1}", EntityType, Name);
    }

    /// <summary>
    /// Returns true without validating when the metadata does not request before-set verification.
    /// A false result makes the caller skip the set entirely.
    /// </summary>
    internal Boolean VerifyBefore(IStructuralObject wrapper, Object value) {
      if (!MemberMetadata.VerifierSetterOptions.CanVerifyBefore()) {
        return true;
      }
      return wrapper.ValidatePropertyBeforeSet(this, value);
    }

    internal void VerifyAfter(IStructuralObject wrapper, Object value) {
      if (!MemberMetadata.VerifierSetterOptions.CanVerifyAfter()) {
        return;
      }
      wrapper.ValidatePropertyAfterSet(this, value);
    }

    /// <summary>
    /// Determines whether the specified <see cref="EntityProperty"/> is equal to the current <see cref="EntityProperty"/>.
    /// </summary>
    /// <param name="obj">The <see cref="EntityProperty"/> to compare with the current <see cref="EntityProperty"/>.</param>
    /// <returns>
    /// 	<c>true</c> if the specified <see cref="EntityProperty"/> is equal to the current <see cref="EntityProperty"/>;
    /// otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object obj) {
      // Equality uses only EntityType and Name, but GetHashCode also mixes in IsNullable and
      // DataType. Two equal properties therefore hash alike only if those two also match.
      if (this == obj) {
        return true;
      }

      var prop2 = obj as EntityProperty;
      if (prop2 == null) {
        return false;
      }
      if (EntityType != prop2.EntityType) {
        return false;
      }
      if (Name != prop2.Name) {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Serves as a hash function for a particular type.
    /// </summary>
    /// <returns>
    /// A hash code for the current <see cref="EntityProperty"/>.
    /// </returns>
    public override int GetHashCode() {
      return EntityType.FullName.GetHashCode() ^ Name.GetHashCode() ^ IsNullable.GetHashCode() ^ DataType.FullName.GetHashCode();
    }

    #region Static methods

    /// <summary>
    /// Return the EntityProperty for a specific entity type and property name.
    /// </summary>
    /// <param name="entityType">The entity type.</param>
    /// <param name="propertyName">The entity property name.</param>
    /// <param name="ignoreCase">Whether the property name is matched without regard to case.</param>
    /// <returns>The entity type entity property</returns>
    /// <exception cref="System.InvalidOperationException">Invalid entity type or property name.</exception>
    public static EntityProperty GetEntityProperty(Type entityType, String propertyName, Boolean ignoreCase = false) {
      // The case-insensitive path returns null when nothing matches, and if several names differ
      // only by case, the first in collection order wins. The exact-case path uses the collection
      // indexer, so its behaviour on a missing name depends on that indexer.
      if (ignoreCase) {
        return GetEntityProperties(entityType).FirstOrDefault(
          p => p.Name.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase));
      }
      return GetEntityProperties(entityType)[propertyName];
    }

    /// <summary>
    /// Returns the EntityProperties for the specific entity type.
    /// </summary>
    /// <param name="entityType">The entity type.</param>
    /// <returns>The EntityProperties for the specific entity type.</returns>
    public static EntityPropertyCollection GetEntityProperties(Type entityType) {
      return EntityMetadataStore.Instance.GetEntityMetadata(entityType).EntityProperties;
    }

    /// <summary>
    /// Retrieves the entity properties from property metadata or reflection.
    /// </summary>
    /// <param name="entityType">Type of the entity.</param>
    internal static EntityPropertyCollection GetEntityPropertiesFromSourceCode(Type entityType) {
      var result = default(EntityPropertyCollection);
      var list = default(List<EntityProperty>);
      var entityKind = GetEntityKind(entityType);
      if (entityKind == EntityKind.Entity || entityKind == EntityKind.ComplexObject) {
        list = GetEntityPropertiesForNativeEntity(entityType);
      } else {
        list = GetEntityPropertiesForUdt(entityType);
      }

      result = new EntityPropertyCollection(list);
      return result;
    }

    /// <summary>
    /// Determines whether the specified property type is entity or collection of entities, and as such should be considered a navigation property.
    /// </summary>
    /// <param name="propertyType">Type of the property.</param>
    private static bool IsNavigationPropertyType(Type propertyType) {
      // For a generic type such as a list of orders, the test is applied to its generic argument.
      // For a non-generic type it is applied to the type itself.
      if (TypeFns.IsPredefinedType(propertyType) ) 
        return false;
      
      var genericArgument = TypeFns.GetGenericArgument(propertyType);
      if (genericArgument == null) {
        return typeof(IEntity).IsAssignableFrom(propertyType);
      } else {
        return typeof(IEntity).IsAssignableFrom(genericArgument);
      }
    }

    private static List<EntityProperty> GetEntityPropertiesForNativeEntity(Type entityType) {
      // Native entities and complex objects expose their properties as public static fields of
      // EntityProperty type on a nested public "PropertyMetadata" type. Without that nested type,
      // the type has no properties, not an error.
      var metadataType = entityType.GetNestedType("PropertyMetadata", BindingFlags.Static | BindingFlags.Public);
      if (metadataType == null) {
        return Enumerable.Empty<EntityProperty>().ToList();
      }

      var list = new List<EntityProperty>();
      var fields = metadataType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
      foreach (var field in fields) {
        if (typeof(EntityProperty).IsAssignableFrom(field.FieldType)) {
          // Fields whose value is null, for example because the type's static initialisation has
          // not yet set them, are skipped silently.
          var entityProperty = field.GetValue(null) as EntityProperty;
          if (entityProperty != null) {
            list.Add(entityProperty);
          }
        }
      }

      return list;
    }

    private static List<EntityProperty> GetEntityPropertiesForUdt(Type entityType) {
      var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

      var properties = entityType.GetProperties(bindingFlags);

      // For user-defined types, only properties of predefined types are kept. Each becomes a
      // DataEntityProperty with no concurrency strategy, and [Key] marks it as part of the key.
      var scalarProperties = from p in properties
                         where TypeFns.IsPredefinedType(p.PropertyType, true)
                         select BuildDataEntityProperty(entityType, p);

      return scalarProperties.OfType<EntityProperty>().ToList();
    }
    private static DataEntityProperty BuildDataEntityProperty(Type entityType, PropertyInfo property) {
      var isNullable = property.PropertyType.IsNullableType();
      var isPartOfKey = property.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.KeyAttribute), true).Any();
      var ep = DataEntityProperty.Create(entityType, property.Name, property.PropertyType, isNullable, isPartOfKey,
        ConcurrencyStrategy.None, false, null);
      return ep;
    }

    #endregion

    /// <summary>
    /// The lambda used to retrieve property values.
    /// </summary>
    internal Func<Object, Object> GetFunc
    {
        get
        {
            // The accessor delegates are built lazily from PropertyInfo. A null PropertyInfo
            // therefore surfaces only on the first get or set through these delegates.
            if (_getFunc == null)
                _getFunc = MemberInfoFns.BuildPropertyGet(this.PropertyInfo);
            return _getFunc;
        }
    }

    /// <summary>
    /// The lambda used to set property values.
    /// </summary>
    internal Action<Object, Object> SetFunc
    {
        get
        {
            if (_setFunc == null)
                _setFunc = MemberInfoFns.BuildPropertySet(this.PropertyInfo);
            return _setFunc;
        }
    }
  }
}
