using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Base class for classes that model Entity properties.
  /// </summary>
  public abstract class EntityProperty {

    /// <summary>
    /// Guards __entityPropertiesMap only; building a property list happens outside the lock, so two
    /// threads may both build one for the same type and the later write wins.
    /// </summary>
    private static object __lock = new object();

    private static Dictionary<Type, EntityPropertyCollection> __entityPropertiesMap =
        new Dictionary<Type, EntityPropertyCollection>();

    /// <summary>
    /// Separate flag because a null _propertyInfo is a valid cached result when the type declares
    /// no such property; without it the reflection lookup would repeat on every access.
    /// </summary>
    private bool _propertyInfoCached;
    private PropertyInfo _propertyInfo;
    private EntityMemberMetadata _memberMetadata;
    private Func<Object, Object> _getFunc;
    private Action<Object, Object> _setFunc;

    #region ctor

    /// <summary>
    /// Constructor.
    /// </summary>
    protected EntityProperty(Type entityType, String propertyName, Type dataType, bool isNullable) {
      EntityType = entityType;
      Name = propertyName;
      DataType = dataType;
      IsNullable = isNullable;
      EntityKind = GetEntityKind(EntityType);
    }
        
    #endregion

    /// <summary>
    /// Gets the value of this property for the given instance.
    /// </summary>
    public abstract Object GetValue(Object instance);

    /// <summary>
    /// Sets the value of this property for the given instance.
    /// </summary>
    public abstract void SetValue(Object instance, Object value);

    /// <summary>
    /// The meta data describing the EntityProperty.
    /// </summary>
    public EntityMemberMetadata MemberMetadata {
      get {
        if (_memberMetadata == null) {
          if (PropertyInfo != null) {
            // Metadata is shared through MemberMetadataMap per PropertyInfo, so every
            // EntityProperty for the same CLR property sees one metadata object.
            _memberMetadata = (EntityMemberMetadata)MemberMetadataMap.Instance.GetMemberMetadata(
              PropertyInfo, (mi) => new EntityMemberMetadata(mi));
          } else {
            // A property with no backing CLR property still gets non-null metadata, so callers
            // such as VerifyBefore can read options without a null check.
            _memberMetadata = EntityMemberMetadata.NullInstance;
          }
        }
        return _memberMetadata;
      }
    }

    /// <summary>
    /// The <see cref="Entity"/> type that this property belongs to.
    /// These are normally code generated <see cref="Entity"/> or
    /// <see cref="ComplexObject"/> types.
    /// </summary>
    public Type EntityType { get; protected set; }

    /// <summary>
    /// The name of this <see cref="EntityProperty"/>.
    /// </summary>
    public String Name { get; protected set; }

    /// <summary>
    /// The <see cref="Type"/> of data values that this <see cref="EntityProperty"/>
    /// can contain.
    /// </summary>
    public Type DataType { get; protected set; }

    /// <summary>
    /// Whether this <see cref="EntityProperty"/> allows null values.
    /// </summary>
    public bool IsNullable { get; protected set; }

    /// <summary>
    /// Whether this <see cref="EntityProperty"/> is readable only.
    /// </summary>
    public virtual bool IsReadOnly { get { return PropertyInfo.IsPropertyReadOnly(); } }

    /// <summary>
    /// The <see cref="PropertyInfo"/> object describing the actual CLR
    /// property represented by this <see cref="EntityProperty"/>.
    /// </summary>
    public PropertyInfo PropertyInfo {
      get {
        if (!_propertyInfoCached) {
          // Inherited properties are included, so one declared only on a base type of EntityType
          // resolves here as well.
          _propertyInfo = ReflectionFns.GetProperty(EntityType, Name,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
          _propertyInfoCached = true;
        }
        return _propertyInfo;
      }
    }

    private static EntityKind GetEntityKind(Type entityType) {
      if (typeof(Entity).IsAssignableFrom(entityType)) return EntityKind.Entity;
      if (typeof(ComplexObject).IsAssignableFrom(entityType)) return EntityKind.ComplexObject;
      // Any type that is neither an Entity nor a ComplexObject, including unrelated CLR classes,
      // is treated as a UDT and reflected over directly.
      return EntityKind.UDT;
    }
    
    /// <summary>
    ///  The <see cref="EntityKind"/> enumeration indicating whether this <see cref="EntityProperty"/>
    ///  is part of an Entity or a UDT (user defined type)
    /// </summary>
    protected EntityKind EntityKind { get; set; }

    #region Misc public stuff (e.g. equals, to string, etc.)
    /// <summary>
    /// See <see cref="Object.ToString"/>.  Simply prints out Property </summary>
    public override String ToString() {
      return EntityType + "." + Name;
    }

    #endregion

    internal Boolean VerifyBefore(IStructuralObject wrapper, Object value) {
      // Returning true when before-verification is off lets the caller go ahead with the set;
      // false from the wrapper cancels the set.
      if (!MemberMetadata.VerifierSetterOptions.CanVerifyBefore()) return true;
      return wrapper.ValidatePropertyBeforeSet(this, value);
    }

    internal void VerifyAfter(IStructuralObject wrapper, Object value) {
      if (!MemberMetadata.VerifierSetterOptions.CanVerifyAfter()) return;
      wrapper.ValidatePropertyAfterSet(this, value);
    }

    #region Equals/GetHashCode

    /// <summary>
    /// See <see cref="Object.Equals(object)"/>. 
    /// </summary>
    public override bool Equals(object obj) {
      // Equality is by EntityType and Name only, so two distinct instances describing the same
      // property compare equal and hash alike.
      if (this == obj) return true;
      EntityProperty p2 = obj as EntityProperty;
      if (p2 == null) return false;
      if (EntityType != p2.EntityType) return false;
      if (Name != p2.Name) return false;
      return true;
    }

    /// <summary>
    /// See <see cref="Object.GetHashCode"/>. 
    /// </summary>
    public override int GetHashCode() {
      return EntityType.GetHashCode() ^ Name.GetHashCode();
    }

    #endregion

    #region Static methods

    /// <summary>
    /// Retrieves an <see cref="EntityProperty"/> given its <see cref="Type"/> and name.
    /// </summary>
    /// <param name="entityType">The <see cref="Type"/> that the desired property is
    /// associated with.</param>
    /// <param name="propertyName">The name of the desired property</param>
    /// <returns>The <see cref="EntityProperty"/> object that was retrieved 
    /// or null if no <see cref="EntityProperty"/> matches.</returns>
    public static EntityProperty GetEntityProperty(Type entityType, string propertyName) {
      foreach (var property in GetEntityProperties(entityType)) {
        // Name match ignores case, so "Name" and "name" find the same property; the first match in
        // collection order wins.
        if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
          return property;
      }
      return null;
    }

    /// <summary>
    /// Retrieves an <see cref="EntityPropertyCollection"/> given an entity type.
    /// </summary>
    /// <param name="entityType">The entity type whose properties will be retrieved.</param>
    /// <returns>The <see cref="EntityPropertyCollection"/>. Will not return null.</returns>
    public static EntityPropertyCollection GetEntityProperties(Type entityType) {
      EntityPropertyCollection entityProperties;
      // Lookups take the lock because Dictionary is not safe for concurrent reads during a write.
      lock (__lock) {
        if (__entityPropertiesMap.TryGetValue(entityType, out entityProperties)) {
          return entityProperties;
        }
      }

      List<EntityProperty> epList;
      EntityKind entityKind = GetEntityKind(entityType);
      if (entityKind == EntityKind.Entity || entityKind == EntityKind.ComplexObject) {
        epList = GetEntityPropertiesForNativeEntity(entityType);
      } else {
        epList = GetEntityPropertiesForUdt(entityType);
      }
      entityProperties = new EntityPropertyCollection(epList);
      lock (__lock) {
        // Indexer assignment, not Add, so a racing thread that built the same type's list
        // overwrites instead of throwing on a duplicate key.
        __entityPropertiesMap[entityType] = entityProperties;
      }

      return entityProperties;
    }

    private static List<EntityProperty> GetEntityPropertiesForNativeEntity(Type entityType) {
      // Generated Entity and ComplexObject types must expose a public nested PropertyMetadata type
      // whose static fields hold their EntityProperty instances.
      var propertyMetadataType = entityType.GetNestedType("PropertyMetadata", BindingFlags.Static | BindingFlags.Public);
      if (propertyMetadataType == null) {
        throw new InvalidOperationException("EntityType: " + entityType.ToString() + " is not a valid 'Entity' " +
          "subclass. It inherits from Entity but does not contain a PropertyMetadata nested type.");
      }

      var entityProperties = new List<EntityProperty>();
      // FlattenHierarchy also picks up inherited public static fields, so properties declared in
      // base metadata classes are included.
      var fields = propertyMetadataType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
      foreach (var field in fields) {
        if (!typeof(EntityProperty).IsAssignableFrom(field.FieldType)) continue;
        var entityProperty = field.GetValue(null) as EntityProperty;
        if (entityProperty != null) entityProperties.Add(entityProperty);
      }

      // Sorting by inheritance path puts base-type properties before derived ones, so ordinals
      // handed out below follow the hierarchy. For example, Customer : Entity gives "" and
      // VipCustomer : Customer gives ".VipCustomer".
      entityProperties = entityProperties.OrderBy(p => GetBasePath(p.EntityType)).ToList();
      var dataProperties = entityProperties.OfType<DataEntityProperty>().ToList();
      // Starting at -1 means that, when no ordinal is set, the first unassigned property gets 0.
      var maxOrdinal = -1;
      if (dataProperties.Any())
        maxOrdinal = dataProperties.Max(p => p._ordinal);
      foreach (var dataProperty in dataProperties) {
        // Properties without an explicit ordinal are numbered after the highest existing one, in
        // path order; e.g. ordinals 0,1 plus two unset ones give 2 and 3.
        if (dataProperty._ordinal == -1) {
          dataProperty._ordinal = ++maxOrdinal;
        }
      }
      // Data properties sort by ordinal; all other properties, such as navigation ones, use 9999
      // so they come after them.
      entityProperties = entityProperties.OrderBy(p => p is DataEntityProperty ?
        ((DataEntityProperty)p)._ordinal : 9999).ToList();
      return entityProperties;

    }

    private static String GetBasePath(Type entityType) {
      var baseType = entityType.BaseType;
      // Recursion ends at Entity or ComplexObject; a type not derived from either would recurse
      // until BaseType is null and throw.
      if (baseType == typeof(Entity) || baseType == typeof(ComplexObject)) return String.Empty;
      return GetBasePath(baseType) + "." + entityType.Name;
    }

    // UDTs are not code generated so we have to reflect over the properties. 
    // We know that this is not a code-genned Entity because
    // entities are handle differently.
    private static List<EntityProperty> GetEntityPropertiesForUdt(Type entityType) {
      var classBF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
      var propertyInfos = entityType.GetProperties(classBF);
      IEnumerable<DataEntityProperty> dataPropertyQuery =
        from p in propertyInfos
        where TypeFns.IsPredefinedType(p.PropertyType, true)
        select BuildDataEntityProperty(entityType, p);

      return dataPropertyQuery.OfType<EntityProperty>().ToList();
    }

    private static DataEntityProperty BuildDataEntityProperty(Type entityType, PropertyInfo propertyInfo) {
      var isNullable = TypeFns.IsNullableType(propertyInfo.PropertyType);
      // KeyAttribute is searched with inherit true, so a key marked on an overridden base property
      // still counts.
      var isPartOfKey = propertyInfo.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.KeyAttribute), true).Any();
      var dataProperty = DataEntityProperty.Create(entityType, propertyInfo.Name,
          propertyInfo.PropertyType, isNullable, isPartOfKey, ConcurrencyStrategy.None, false);
      return dataProperty;
    }

    #endregion

    internal Func<Object, Object> GetFunc {
      get {
        if (_getFunc == null) {
          // The getter delegate is built once on first use and reused; PropertyInfo must be
          // non-null by then.
          _getFunc = PropertyInfo.BuildPropertyGet();
        }
        return _getFunc;
      }
    }

    internal Action<Object, Object> SetFunc {
      get {
        if (_setFunc == null) {
          _setFunc = PropertyInfo.BuildPropertySet();
        }
        return _setFunc;
      }
    }

  }



}
