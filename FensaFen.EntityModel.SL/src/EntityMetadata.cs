using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;

using System.Security.Principal;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Metadata about an entity; obtained each time a type is encountered for the first time; often injected by code-gen.
  /// </summary>
  public class EntityMetadata {

    /// <summary>
    /// Indicates if the specified type is an entity type, either <see cref="FensaFen.EntityModel.Entity" /> or 
    /// a mapped POCO type.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public static bool IsEntityType(Type type) {
      // Any Entity subclass counts, even without a key attribute. Any other type counts only if
      // one of its public properties carries KeyAttribute, inherited attributes included.
      if (typeof(Entity).IsAssignableFrom(type))
      {
          return true; //definitely an entity
      }
      //if there is a property with the key attribute, it is a poco entity
      return type.GetProperties().Any(pi => HasKeyAttribute(pi, true));
    }

    /// <summary>Indicates if the specified type is an entity class, not abstract.</summary>
    public static bool IsConcreteEntityType(Type type) {
      if (! IsEntityType(type)) {
        return false;
      }
      // Entity itself is never concrete, even though it passes IsEntityType.
      if (type == typeof(Entity)) {
          return false;
      }
      // For Entity subclasses, "concrete" means a DataSourceKeyName attribute declared on the type
      // itself (GetDataSourceKeyName does not inherit). A subclass that relies on its base's
      // attribute returns false here.
      if (typeof(Entity).IsAssignableFrom(type)) {
          //a non-abstract Entity is concrete
          string name = GetDataSourceKeyName(type);
          return ! string.IsNullOrEmpty(name);
      }
      // A keyed POCO type is always treated as concrete.
      return true; //if not Entity, then poco
    }

    /// <summary>
    /// Indicates if the entity type is a complex type.
    /// </summary>
    /// <param name="entityType">The entity type.</param>
    public static bool IsComplexType(Type entityType) {
        return typeof(ComplexObject).IsAssignableFrom(entityType);
    }

    /// <summary>
    /// Indicates if the specified type is an entity subclass that derives from another
    /// entity subtype.
    /// </summary>
    public static bool HasAnyConcreteEntityBaseTypes(Type type) {
        // Only base types are tested, never the starting type. The walk stops at Entity or object.
        // Example: for C : B : A : Entity where only A declares a DataSourceKeyName, C checks B
        // (false), then A (true).
        if (type == typeof(Entity)) {
            return false;
        }
        if (type == typeof(object)) {
            return false;
        }
        Type baseType = type.BaseType;
        if (IsConcreteEntityType(baseType)) {
            return true;
        }
        return HasAnyConcreteEntityBaseTypes(baseType);
    }

    /// <summary>Supplies a function that provides the default value of a primitive field.</summary>
    public static Func<Type, object> DefaultValueFunction {
      get{
        // Assigning null does not disable defaults: the next read falls back to
        // DevForceDefaultValueFunction again.
        if (__defaultValueFunction == null) {
          __defaultValueFunction = DevForceDefaultValueFunction;
        }
        return __defaultValueFunction;
      }
      set{
        __defaultValueFunction = value;
      }
    } private static Func<Type, object> __defaultValueFunction;

    /// <summary>Gets the default value for the specified target type.</summary>
    /// <param name="pType">The type for which to get the default value.</param>
    public static object GetDefaultValue(Type pType) {
      // Results follow whatever DefaultValueFunction is set to at the time of the call.
      return DefaultValueFunction(pType);
    }

    /// <summary>
    /// Stays empty for POCO entity types, which get neither a data source key nor a default entity
    /// set name.
    /// </summary>
    private string _dataSourceKeyName = String.Empty;
    /// <summary>Constructor.</summary>
    /// <param name="entityType">The entity class type supported by this EntityMetadata.</param>
    protected internal EntityMetadata(Type entityType) {
      // _isComplexType must be set before the branch below, which reads it. The query and save
      // attributes are read once here, so AuthorizeQuery and AuthorizeSave reflect the attributes
      // present at construction.
      _entityType  = entityType;
      _isComplexType = IsComplexType(entityType);
      _canQueryAttribute = entityType.GetAttribute<ClientCanQueryAttribute>();
      _canSaveAttribute = entityType.GetAttribute<ClientCanSaveAttribute>();

      // Entity types get a key name, a set name and query-by-key. Complex types get only the key
      // name and cannot be queried by key. POCO types keep a null set name and false for
      // query-by-key.
      if (typeof(Entity).IsAssignableFrom(entityType)) {
          _dataSourceKeyName = GetDataSourceKeyName(entityType);
          _defaultEntitySetName = GetDefaultEntitySetName(entityType);
          _canQueryByEntityKey = true;
      } else if (_isComplexType) {
          _dataSourceKeyName = GetDataSourceKeyName(entityType);
          _canQueryByEntityKey = false;
      }
      // Nothing is reflected over here; each lazy value is computed on its first read.
      InitializeLazyProperties();
    }

    internal static EntityMetadata Create(Type entityType) {
        EntityMetadata entityMetadata;
        // Complex types always get plain metadata, even if they declare GetEntityMetadata.
        if (IsComplexType(entityType)) {
            entityMetadata = new EntityMetadata(entityType);
        } else {
            //look for public static method
            MethodInfo mi = entityType.GetMethod("GetEntityMetadata", 
                BindingFlags.Static | BindingFlags.Public);
            // The method is found by name among public statics. It is invoked with no arguments,
            // and its result must be an EntityMetadata or the cast throws.
            if (mi == null) {
                entityMetadata = new EntityMetadata(entityType);
            }
            else {
                entityMetadata = (EntityMetadata)mi.Invoke(null, new object[0]);
            }
        }
        return entityMetadata;
    }

    private void InitializeLazyProperties() {
        // The derived lists read EntityProperties or DataProperties, so a single property scan
        // serves them all. DataProperties is sorted by Ordinal, so KeyProperties,
        // ForeignKeyProperties and DefaultValues keep ordinal order. DefaultValues[i] belongs to
        // DataProperties[i].
        _entityConstructor = new Lazy<Func<object>>(() => (Func<object>)EntityType.BuildCreateInstance());
        _entityProperties = new Lazy<EntityPropertyCollection>(() => EntityProperty.GetEntityProperties(EntityType));
        _dataProperties = new Lazy<DataEntityPropertyCollection>(() => new DataEntityPropertyCollection(EntityProperties.OfType<DataEntityProperty>().OrderBy(p => p.Ordinal).ToList()));
        _navigationProperties = new Lazy<ReadOnlyCollection<NavigationEntityProperty>>(() => EntityProperties.OfType<NavigationEntityProperty>().ToList().AsReadOnly());
        _listNavigationProperties = new Lazy<ReadOnlyCollection<NavigationEntityProperty>>(() => EntityProperties.OfType<NavigationEntityProperty>().Where(np => ! np.IsScalar).ToList().AsReadOnly());
        _scalarNavigationProperties = new Lazy<ReadOnlyCollection<NavigationEntityProperty>>(() => EntityProperties.OfType<NavigationEntityProperty>().Where(np => np.IsScalar).ToList().AsReadOnly());
        _keyProperties = new Lazy<ReadOnlyCollection<DataEntityProperty>>(() => DataProperties.Where(dp => dp.IsPartOfKey).ToList().AsReadOnly());
        _foreignKeyProperties = new Lazy<ReadOnlyCollection<DataEntityProperty>>(() => DataProperties.Where(p => p.IsForeignKeyProperty).ToList().AsReadOnly());
        _concurrencyProperties = new Lazy<ReadOnlyCollection<DataEntityProperty>>(() => DataProperties.Where(ec => ec.IsConcurrencyProperty).ToList().AsReadOnly());
        _complexTypeProperties = new Lazy<ReadOnlyCollection<DataEntityProperty>>(() => DataProperties.Where(ec => ec.IsComplexType).ToList().AsReadOnly());
        _defaultValues = new Lazy<object[]>(() => DataProperties.Select(ep => ep.DefaultValue).ToArray());
        _nullEntityGroup = new Lazy<EntityGroup>(() => BuildNullEntityGroup());
    }

    /// <summary>The entity type with which this instance is associated.</summary>
    public Type EntityType { get { return _entityType; } } 
    private Type _entityType;

    /// <summary>Indicates if this EntityType is a complex type.</summary>
    public bool IsComplexObjectType { get { return _isComplexType; } } 
    private bool _isComplexType;

    /// <summary>Indicates the name of the DataSourceKey to use with this entity type.</summary>
    public string DataSourceKeyName { get { return _dataSourceKeyName; } } 

    /// <summary>
    /// Indicates if any of the <see cref="IDataEntity.KeyProperties" /> use some form of
    /// an auto-incrememnting property supplied by the data source
    /// when new entities are saved.
    /// </summary>
    public bool HasStoreGeneratedId {
      get {
        // Returns true as soon as any key part auto-increments. A type with no key properties
        // yields false.
        foreach (DataEntityProperty p in this.KeyProperties) {
          if (p.IsAutoIncrementing) {
            return true;
          }
        }
        return false;
      }
    }

    /// <summary>The default entity set name for this entity type, if one exists.</summary>
    public string DefaultEntitySetName { get { return _defaultEntitySetName; } } 
    private string _defaultEntitySetName;

    /// <summary>The collection of EntityProperties for this EntityMetadata.</summary>
    public EntityPropertyCollection EntityProperties { get { return _entityProperties.Value; } }
    private Lazy<EntityPropertyCollection> _entityProperties;

    /// <summary>A collection of DataEntityProperty elements for the EntityType.</summary>
    public DataEntityPropertyCollection DataProperties { get { return _dataProperties.Value; } }
    private Lazy<DataEntityPropertyCollection> _dataProperties;

    /// <summary>A collection of NavigationEntityProperty elements for the EntityType.</summary>
    public ReadOnlyCollection<NavigationEntityProperty> NavigationProperties { get { return _navigationProperties.Value; } }
    private Lazy<ReadOnlyCollection<NavigationEntityProperty>> _navigationProperties;

    /// <summary>A collection of one-to-many NavigationEntityProperty elements for the EntityType.</summary>
    public ReadOnlyCollection<NavigationEntityProperty> ListNavigationProperties { get { return _listNavigationProperties.Value; } }
    private Lazy<ReadOnlyCollection<NavigationEntityProperty>> _listNavigationProperties;

    /// <summary>A collection of one-to-one or many-to-one NavigationEntityProperty elements for the EntityType.</summary>
    public ReadOnlyCollection<NavigationEntityProperty> ScalarNavigationProperties { get { return _scalarNavigationProperties.Value; } }
    private Lazy<ReadOnlyCollection<NavigationEntityProperty>> _scalarNavigationProperties;

    /// <summary>A collection of DataEntityProperty elements that constitute a key for the EntityType.</summary>
    public ReadOnlyCollection<DataEntityProperty> KeyProperties { get { return _keyProperties.Value; } }
    private Lazy<ReadOnlyCollection<DataEntityProperty>> _keyProperties;

    /// <summary>A collection of DataEntityProperty elements that are foreign keys for the EntityType.</summary>
    public ReadOnlyCollection<DataEntityProperty> ForeignKeyProperties { get { return _foreignKeyProperties.Value; } }
    private Lazy<ReadOnlyCollection<DataEntityProperty>> _foreignKeyProperties;

    /// <summary>A collection of DataEntityProperty elements that are used for concurrency.</summary>
    public ReadOnlyCollection<DataEntityProperty> ConcurrencyProperties { get { return _concurrencyProperties.Value; } }
    private Lazy<ReadOnlyCollection<DataEntityProperty>> _concurrencyProperties;

    /// <summary>A collection of DataEntityProperty elements for this EntityMetadata that are complex type properties.</summary>
    public ReadOnlyCollection<DataEntityProperty> ComplexTypeProperties { get { return _complexTypeProperties.Value; } }
    private Lazy<ReadOnlyCollection<DataEntityProperty>> _complexTypeProperties;

    /// <summary>
    /// Authorizes a query with the indicated principal
    /// </summary>
    public bool AuthorizeQuery(IPrincipal principal, bool defaultValue) {
      // Without the attribute the caller's defaultValue decides. With it, the attribute's answer
      // replaces defaultValue in both directions.
      if (_canQueryAttribute == null) return defaultValue;
      return _canQueryAttribute.Authorize(principal);
    } ClientCanQueryAttribute _canQueryAttribute;

    /// <summary>
    /// Authorizes a save with the indicated principal
    /// </summary>
    public bool AuthorizeSave(IPrincipal principal, bool defaultValue) {
      if (_canSaveAttribute == null) return defaultValue;
      return _canSaveAttribute.Authorize(principal);
    } ClientCanSaveAttribute _canSaveAttribute;

    /// <summary>
    /// This flag indicates if the current entity type can be queried by entity key.
    /// </summary>
    public bool CanQueryByEntityKey { 
      get { return _canQueryByEntityKey; } 
      protected set { _canQueryByEntityKey = value; }
    } private bool _canQueryByEntityKey;

    /// <summary>Creates an entity instance for this EntityType.</summary>
    public object CreateEntity() {
      // The first call builds the constructor delegate through BuildCreateInstance; later calls
      // reuse it.
      return EntityConstructor();
    }

    private Func<object> EntityConstructor {
      get { return _entityConstructor.Value; }
    } private Lazy<Func<object>> _entityConstructor;

    internal object[] DefaultValues {
      get { return _defaultValues.Value; }
    } private Lazy<object[]> _defaultValues;

    #region Null EntityGroup stuff

    /// <summary>A null EntityGroup for this EntityType.</summary>
    public EntityGroup NullEntityGroup {
      get { return _nullEntityGroup.Value; }
    } private Lazy<EntityGroup> _nullEntityGroup;

    private EntityGroup BuildNullEntityGroup() {
      // Complex types have no null group, so NullEntityGroup is null for them.
      if (this.IsComplexObjectType) {
        return null;
      }
      EntityGroup entityGroup = EntityGroup.Create(_entityType);
      // With verification, change tracking and notification all switched off, the null group never
      // validates, records changes or raises change events.
      entityGroup.VerificationEnabled = false;
      entityGroup.ChangeTrackingEnabled = false;
      entityGroup.ChangeNotificationEnabled = false;
      entityGroup.IsNullGroup = true;
      return entityGroup;
    }

    #endregion

    internal DataEntityProperty GetPropertyForOrdinal(int ordinal) {
      // First throws InvalidOperationException when no data property has that ordinal.
      return this.DataProperties.First(dp => dp.Ordinal == ordinal);
    }

    /// <summary>Obtains the defined DataSourceKey for the EntityType.</summary>
    /// <param name="entityType">The EntityType.</param>
    public static string GetDataSourceKeyName(Type entityType) {
      // inherit is false, so only an attribute declared on this exact type counts.
      // IsConcreteEntityType depends on this.
      var attribute = Attribute.GetCustomAttribute(entityType, typeof(DataSourceKeyNameAttribute), false);
      if (attribute == null) {
        return String.Empty;
      }
      var dsKeyAttribute = (DataSourceKeyNameAttribute) attribute;
      return dsKeyAttribute.Name;
    }

#region Static and Private stuff

    private static string GetDefaultEntitySetName(Type entityType) {
      // Unlike the data source key, the set name is inherited from base classes, since this
      // overload searches ancestors.
      var attribute = Attribute.GetCustomAttribute(entityType, typeof(DefaultEntitySetNameAttribute));
      if (attribute == null) {
        return String.Empty;
      }
      var entitySetNameAttribute = (DefaultEntitySetNameAttribute) attribute;
      return entitySetNameAttribute.Name;
    }

    /// <summary>Evaluates if the specified member has a KeyAttribute.</summary>
    /// <param name="pi">PropertyInfo to evaluate.</param>
    private static bool HasKeyAttribute(PropertyInfo pi, bool inherit) {
      return pi.GetCustomAttributes(typeof(KeyAttribute), inherit).Any();
     }

    /// <summary>
    /// Supplies the default value. DevForce's DefaultValueFunction
    /// </summary>
    /// <param name="pType"></param>
    public static object DevForceDefaultValueFunction(Type pType) {
      // Only these exact types get a value. Every other type, including nullable and enum types,
      // gets null.
      if (pType == typeof(String))
        return String.Empty;
      if (pType == typeof(Int32))
        return (int)0;
      if (pType == typeof(Int64))
        return (long)0;
      if (pType == typeof(Int16))
        return (short)0;
      if (pType == typeof(Double))
        return 0.0;
      if (pType == typeof(float))
        return 0.0F;
      if (pType == typeof(Decimal))
        return new Decimal(0);
      if (pType == typeof(bool))
        return false;
      // Evaluated per call: today's date at midnight, local time, so the default changes from day
      // to day.
      if (pType == typeof(DateTime))
        return DateTime.Today;
      // Built from local DateTime.Today, so the offset is the local offset at that date.
      if (pType == typeof(DateTimeOffset))
        return new DateTimeOffset(DateTime.Today);
      if (pType == typeof(Guid))
        return Guid.Empty;
      if (pType == typeof(Byte))
        return (Byte)0;
      return null;
    }

    internal static Type GetBaseEntitySubtype(Type type) {
      // Returns the type whose direct base is Entity. Example: for C : B : Entity, both C and B
      // give B.
      if (type.BaseType == typeof(Entity)) {
        return type;
      }
      return GetBaseEntitySubtype(type.BaseType);
    }
    #endregion

  }
}
