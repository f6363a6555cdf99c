using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Linq.Expressions;
using System.IO;
using System.Reflection;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Provides metadata information associated with a specific entity type.
  /// You should never construct your own instance of EntityMetadata; instead use <see cref="MetadataStore"/> to obtain an instance.
  /// </summary>
  public class EntityMetadata {

    /// <summary>
    /// Inspects the metadata of the supplied type to determine if it is an entity type.
    /// </summary>
    /// <param name="type">The type to inspect if it has EntityKey metadata.</param>
    /// <returns>True if the type has metadata describing it as an entity type.</returns>
    public static bool IsEntityType(Type type) {
      // A null type is not an entity, which also ends the base-type walk in
      // HasAnyConcreteEntityBaseTypes without a null check there.
      if (type == null) {
        return false;
      }

      // Anything implementing IEntity counts as an entity even without a key attribute; only other
      // types must carry a KeyAttribute on some public property.
      if (typeof(IEntity).IsAssignableFrom(type)) {
        return true;
      }

      // Walk through properties looking for an attribute indicating that it is an entity key
      var hasEntityKey = type.GetProperties().Any(pi => (HasKeyAttribute(pi, true)));
      if (hasEntityKey) { // Has an entity key
        return true;
      }

      return false;
    }

    /// <summary>
    /// Inspects the metadata of the supplied type to determine if it is a concrete entity type.
    /// </summary>
    /// <param name="type">The type to inspect if it has EntityKey metadata.</param>
    /// <returns>True if the type has metadata describing it as a concrete entity type.</returns>
    public static bool IsConcreteEntityType(Type type) {
      if (!IsEntityType(type)) return false;

      // The interface itself can never be concrete, even though it is assignable to itself.
      if (type == typeof(IEntity)) {
        return false;
      }

      // An IEntity type is concrete only when it carries its own DataSourceKeyNameAttribute; a
      // key-attributed type outside IEntity is always concrete.
      if (typeof(IEntity).IsAssignableFrom(type)) {
        string name = GetDataSourceKeyName(type);
        return (!String.IsNullOrEmpty(name));
      }
      return true;
    }

    /// <summary>
    /// Determines if the type is a complex entity type.
    /// </summary>
    /// <param name="entityType">The type to inspect as a Complex type.</param>
    /// <returns>True if the type's metadata describes it as a Complex type.</returns>
    public static bool IsComplexType(Type entityType) {
      return typeof(IComplexObject).IsAssignableFrom(entityType);
    }

    /// <summary>
    /// Determines if the type has any base types that are concrete entities.
    /// </summary>
    /// <param name="type">The type to inspect for base types that are concrete entities.</param>
    /// <returns>True if the type has any of its base types are are also concrete entities.</returns>
    public static bool HasAnyConcreteEntityBaseTypes(Type type) {
      // Stops the walk at the root; any other type is passed up through BaseType, and a null base
      // is treated as not concrete by IsConcreteEntityType.
      if (type == typeof(IEntity)) return false;
      if (type == typeof(Object)) return false;


      var baseType = type.BaseType;
      if (IsConcreteEntityType(baseType)) return true;

      return HasAnyConcreteEntityBaseTypes(baseType);
    }

    /// <summary>
    /// An alternative Func for retrieving default values based on a given <see cref="Type" />.
    /// </summary>
    /// <remarks>
    /// The function is a single parameter <see cref="Type" /> and produces an <see cref="Object" /> as a result.
    /// </remarks>
    public static Func<Type, Object> DefaultValueFunction {
      get {
        // Assigning null restores the standard function on the next read rather than leaving a
        // null delegate.
        if (__defaultValueFunction == null) {
          __defaultValueFunction = DevForceDefaultValueFunction;
        }
        return __defaultValueFunction;
      }
      set {
        __defaultValueFunction = value;
      }
    }
    private static Func<Type, object> __defaultValueFunction;

    /// <summary>
    /// JIT wrapper for the <see cref="DefaultValueFunction" />.
    /// </summary>
    /// <param name="pType">The type for which a default value is sought.</param>
    /// <returns>The default value based on the passed <see cref="Type" />.</returns>
    public static Object GetDefaultValue(Type pType) {
      return DefaultValueFunction(pType);
    }

    /// <summary>
    /// The standard function for retrieving default values based on a given <see cref="Type" />.
    /// </summary>
    /// <param name="pType">The type for which a default value is sought.</param>
    /// <returns>The default value for the type, or null if none is defined.</returns>
    public static Object DevForceDefaultValueFunction(Type pType) {
      // Strings default to empty, not null, so new entities start with non-null text values.
      if (pType == typeof(String)) return String.Empty;
      if (pType == typeof(Int32)) return 0;
      if (pType == typeof(Int64)) return 0L;
      if (pType == typeof(Int16)) return (short)0;
      if (pType == typeof(Double)) return 0d;
      if (pType == typeof(Single)) return 0f;
      if (pType == typeof(Decimal)) return 0m;
      if (pType == typeof(Boolean)) return false;
      // DateTime defaults to the current date at midnight, so the value differs from one day to
      // the next.
      if (pType == typeof(DateTime)) return DateTime.Today;
      // Built from the local midnight, so the offset is the machine's local offset on that date.
      if (pType == typeof(DateTimeOffset)) return new DateTimeOffset(DateTime.Today);
      if (pType == typeof(Guid)) return Guid.Empty;
      if (pType == typeof(Byte)) return (byte)0;
      // One shared empty array is handed out for every byte[] default, so callers must not rely on
      // getting a distinct instance.
      if (pType == typeof(byte[])) return EmptyByteArray;
      // Any type not listed, including nullable and enum types, gets null.
      return null;
    }

    internal static Type GetBaseEntitySubtype(Type type) {
      // Recurses until a type whose direct base is Entity (for C : B : Entity, B); a type with no
      // such ancestor reaches a null base and throws.
      if (type.BaseType == typeof(Entity)) return type;
      return GetBaseEntitySubtype(type.BaseType);
    }

    private static bool HasKeyAttribute(PropertyInfo pi, bool inherit) {
      return pi.GetCustomAttributes(typeof (KeyAttribute), inherit).Any();

    }

    private String _dataSourceKeyName = String.Empty;
    private Type _entityType;
    private String _defaultEntitySetName;
    private String _defaultEntityContainerName;
    private ClientCanQueryAttribute _canQueryAttribute;
    private ClientCanSaveAttribute _canSaveAttribute;
    private bool _canQueryByEntityKey;
    private Lazy<EntityGroup> _nullEntityGroup;
    private Lazy<List<ClientQueryPermissionsAttribute>> _clientQueryPermissionAttributes;
    private Lazy<Func<Object>> _entityConstructor;
    private Lazy<DataEntityPropertyCollection> _dataProperties;
    private Lazy<ReadOnlyCollection<NavigationEntityProperty>> _navigationProperties;
    private Lazy<ReadOnlyCollection<NavigationEntityProperty>> _listNavigationProperties;
    private Lazy<ReadOnlyCollection<NavigationEntityProperty>> _scalarNavigationProperties;
    private Lazy<ReadOnlyCollection<DataEntityProperty>> _keyProperties;
    private Lazy<ReadOnlyCollection<DataEntityProperty>> _foreignKeyProperties;
    private Lazy<ReadOnlyCollection<DataEntityProperty>> _concurrencyProperties;
    private Lazy<ReadOnlyCollection<DataEntityProperty>> _complexTypeProperties;
    private Lazy<object[]> _defaultValues;

    internal EntityMetadata(EntityMetadataContext context) {
      _entityType = context.EntityType;
      _defaultEntitySetName = context.EntitySetName;
      _defaultEntityContainerName = context.EntityContainerName;
      _dataSourceKeyName = context.DataSourceKeyName;
      // An empty or null key name in the context falls back to a search of the entity's assembly.
      if (String.IsNullOrEmpty(_dataSourceKeyName)) {
        _dataSourceKeyName = SearchForDataSourceKeyName(context);
      }
      EntityProperties = new EntityPropertyCollection(context.EntityProperties);
      IsCodeFirst = true;
      InitializeProperties();
    }

    private String SearchForDataSourceKeyName(EntityMetadataContext context) {
      // For partial class on context, name of partial class is the dsKeyName == entityContainerName.
      var containerName = context.EntityContainerName;
      var types = ReflectionFns.GetTypes(context.EntityType.Assembly);
      // Matches on the simple class name only, so the first type of that name in the assembly
      // wins.
      var t = types.FirstOrDefault(type => type.Name.Equals(containerName));
      if (t == null) return containerName;
      var dsKeyName = GetDataSourceKeyName(t);

      if (string.IsNullOrEmpty(dsKeyName)) {
        return containerName;
      }
      return dsKeyName;
    }

    internal EntityMetadata(Type entityType) {
      _entityType = entityType;
      // Complex types get a key name but no default entity set name; other types get neither.
      if (typeof(IEntity).IsAssignableFrom(entityType)) {
        _dataSourceKeyName = GetDataSourceKeyName(entityType);
        _defaultEntitySetName = GetDefaultEntitySetNameFromAttr(entityType);
      } else if (IsComplexType(entityType)) {
        _dataSourceKeyName = GetDataSourceKeyName(entityType);
      }
      EntityProperties = EntityProperty.GetEntityPropertiesFromSourceCode(EntityType);
      IsCodeFirst = false;
      InitializeProperties();
    }

    /// <summary>
    /// Whether this EntityMetadata was auto-created.
    /// </summary>
    public bool IsCodeFirst {
      get;
      internal set;
    }

    internal static EntityMetadata Create(Type entityType) {
      EntityMetadata entityMetadata;
      // Complex types never use a static GetEntityMetadata factory even if they declare one.
      if (IsComplexType(entityType)) {
        entityMetadata = new EntityMetadata(entityType);
      } else {
        // A public static GetEntityMetadata on the entity type overrides reflection-built
        // metadata; it must take no arguments and return an EntityMetadata.
        var method = entityType.GetMethod("GetEntityMetadata", BindingFlags.Static | BindingFlags.Public);
        if (method == null) {
          entityMetadata = new EntityMetadata(entityType);
        } else {
          entityMetadata = (EntityMetadata)method.Invoke(null, new object[0]);
        }
      }
      return entityMetadata;
    }

    /// <summary>
    /// Every collection is lazy, so the EntityProperties set in the constructor must be in place
    /// before any of them is read.
    /// </summary>
    private void InitializeProperties() {
      var type = EntityType;
      _canQueryAttribute = type.GetAttribute<ClientCanQueryAttribute>();
      _canSaveAttribute = type.GetAttribute<ClientCanSaveAttribute>();
      // Types that are neither entities nor complex keep the default of false.
      if (typeof(IEntity).IsAssignableFrom(type)) {
        _canQueryByEntityKey = true;
      } else if (IsComplexType(type)) {
        _canQueryByEntityKey = false;
      }
      _entityConstructor = new Lazy<Func<Object>>(() => (Func<Object>)type.BuildCreateInstance());
      _dataProperties = new Lazy<DataEntityPropertyCollection>(() =>
        new DataEntityPropertyCollection(EntityProperties.OfType<DataEntityProperty>().OrderBy(p => p.Ordinal).ToList()));
      _navigationProperties = new Lazy<ReadOnlyCollection<NavigationEntityProperty>>(() =>
        EntityProperties.OfType<NavigationEntityProperty>().ToList().AsReadOnly());
      _listNavigationProperties = new Lazy<ReadOnlyCollection<NavigationEntityProperty>>(() =>
        EntityProperties.OfType<NavigationEntityProperty>().Where(np => !np.IsScalar).ToList().AsReadOnly());
      _scalarNavigationProperties = new Lazy<ReadOnlyCollection<NavigationEntityProperty>>(() =>
        EntityProperties.OfType<NavigationEntityProperty>().Where(np => np.IsScalar).ToList().AsReadOnly());
      _keyProperties = new Lazy<ReadOnlyCollection<DataEntityProperty>>(() =>
        DataProperties.Where(dp => dp.IsPartOfKey).ToList().AsReadOnly());
      _foreignKeyProperties = new Lazy<ReadOnlyCollection<DataEntityProperty>>(() =>
        DataProperties.Where(p => p.IsForeignKeyProperty).ToList().AsReadOnly());
      _concurrencyProperties = new Lazy<ReadOnlyCollection<DataEntityProperty>>(() =>
        DataProperties.Where(ec => ec.IsConcurrencyProperty).ToList().AsReadOnly());
      _complexTypeProperties = new Lazy<ReadOnlyCollection<DataEntityProperty>>(() =>
        DataProperties.Where(ec => ec.IsComplexType).ToList().AsReadOnly());
      _defaultValues = new Lazy<object[]>(() => DataProperties.Select(ep => ep.DefaultValue).ToArray());
      _nullEntityGroup = new Lazy<EntityGroup>(() => BuildNullEntityGroup());

      _clientQueryPermissionAttributes = new Lazy<List<ClientQueryPermissionsAttribute>>(() => GetClientQueryPermissionsAttributes());
    }

    /// <summary>
    /// The Type of the entity this metadata represents.
    /// </summary>
    public System.Type EntityType {
      get { return _entityType; }
    }

    /// <summary>
    /// Whether this entity type is a Complex entity type.
    /// </summary>
    public bool IsComplexObjectType {
      get { return IsComplexType(_entityType); }
    }

    /// <summary>
    /// The data source key name for this entity.
    /// </summary>
    public String DataSourceKeyName {
      get { return _dataSourceKeyName ?? String.Empty; }
    }

    /// <summary>
    /// Whether this entity type has a Key property that is defined as "autogenerated".
    /// </summary>
    public bool HasStoreGeneratedId {
      get { return KeyProperties.Any(p => p.IsAutoIncrementing); }
    }

    /// <summary>
    /// Gets the EntitySet name of the default set containing this entity type.
    /// </summary>
    public String DefaultEntitySetName {
      get { return _defaultEntitySetName ?? String.Empty; }
    }

    /// <summary>
    /// Gets the name of a class derived from <see cref="EntityContainer" /> accessible
    /// from your EntityManager instance.
    /// </summary>
    public String DefaultEntityContainerName {
      get { return _defaultEntityContainerName ?? String.Empty; }
    }

    /// <summary>
    /// A collection of EntityProperties.
    /// </summary>
    public EntityPropertyCollection EntityProperties {
      get;
      private set;
    }

    /// <summary>
    /// A collection of @DataEntityProperty representing the
    /// serializable scalar data properties of the entity.
    /// </summary>
    public DataEntityPropertyCollection DataProperties {
      get { return _dataProperties.Value; }
    }

    /// <summary>
    /// A collection of <see cref="NavigationEntityProperty" /> representing
    /// the serializable navigation properties of this entity.
    /// </summary>
    public ReadOnlyCollection<NavigationEntityProperty> NavigationProperties {
      get { return _navigationProperties.Value; }
    }

    /// <summary>
    /// A collection of <see cref="NavigationEntityProperty" /> representing
    /// the serializable navigation properties of this entity whose
    /// <see cref="EntityProperty.IsScalar" /> property is False.
    /// </summary>
    public ReadOnlyCollection<NavigationEntityProperty> ListNavigationProperties {
      get { return _listNavigationProperties.Value; }
    }

    /// <summary>
    /// A collection of <see cref="NavigationEntityProperty" /> representing
    /// the serializable navigation properties of this entity whose
    /// <see cref="EntityProperty.IsScalar" /> property is True.
    /// </summary>
    public ReadOnlyCollection<NavigationEntityProperty> ScalarNavigationProperties {
      get { return _scalarNavigationProperties.Value; }
    }

    /// <summary>
    /// A collection of properties representing the serializable properties of the 
    /// entity key.  This will be a zero length collection if the entity typ is a <see cref="ComplexType" />.
    /// </summary>
    public ReadOnlyCollection<DataEntityProperty> KeyProperties {
      get { return _keyProperties.Value; }
    }

    /// <summary>
    /// A collection of properties representing the foreign key properties of
    /// the entity.
    /// </summary>
    public ReadOnlyCollection<DataEntityProperty> ForeignKeyProperties {
      get { return _foreignKeyProperties.Value; }
    }

    /// <summary>
    /// A list of properties representing the concurrency properties of this entity
    /// type.
    /// </summary>
    public ReadOnlyCollection<DataEntityProperty> ConcurrencyProperties {
      get { return _concurrencyProperties.Value; }
    }

    /// <summary>
    /// A collection of <see cref="DataEntityProperty" /> representing
    /// the serializable complex-typed properties of this entity.
    /// </summary>
    public ReadOnlyCollection<DataEntityProperty> ComplexTypeProperties {
      get { return _complexTypeProperties.Value; }
    }

    /// <summary>
    /// Get the overall set of permissions that the specified principal is allowed for this type.
    /// </summary>
    /// <param name="principal">Identifies the user for which the permissions are determined.</param>
    public ClientQueryPermissions? GetClientQueryPermissions(IPrincipal principal) {
      // Null means no permission attributes at all, which callers can tell apart from an empty
      // permission set.
      if (_clientQueryPermissionAttributes.Value.Any()) {
        // Grants from every attribute are combined with OR, so any one attribute granting a
        // permission grants it overall.
        var permissions = _clientQueryPermissionAttributes.Value.Select(a => a.GetClientQueryPermissions(principal)).Aggregate((p1, p2) => p1 | p2);
        return permissions;
      }
      return null;

    }

    /// <summary>
    /// Returns a boolean indicating if the specified user has the necessary
    /// security clearance to query for the entities the metadata
    /// represents.
    /// </summary>
    /// <param name="principal">The user to authorize for querying.</param>
    /// <param name="defaultValue">The value returned if no 
    /// @ClientCanQueryAttribute is defined for this entity type.</param>
    public bool AuthorizeQuery(IPrincipal principal, bool defaultValue) {
      if (_canQueryAttribute == null) {
        return defaultValue;
      }
      return _canQueryAttribute.Authorize(principal);
    }

    /// <summary>
    /// Returns a boolean indicating if the specified user has the necessary
    /// security clearance to save changes to this entity type.
    /// </summary>
    /// <param name="principal">The user to authorize for saving.</param>
    /// <param name="defaultValue">The value returned if no 
    /// @ClientCanSaveAttribute is defined for this entity type.</param>
    public bool AuthorizeSave(IPrincipal principal, bool defaultValue) {
      if (_canSaveAttribute == null) {
        return defaultValue;
      }
      return _canSaveAttribute.Authorize(principal);
    }

    /// <summary>
    /// Whether the entity type can be queried given only its primary key value.
    /// </summary>
    /// <remarks>This is currently always true except for <see cref="ComplexType"/>s.</remarks>
    public bool CanQueryByEntityKey {
      get { return _canQueryByEntityKey; }
      protected set { _canQueryByEntityKey = value; }
    }

    /// <summary>
    /// Core method for creating a new instance of the entity.
    /// </summary>
    public object CreateEntity() {
      return EntityConstructor();
    }

    public override int GetHashCode() {
      // Combines names and properties with XOR, so equal metadata yields equal hashes; no matching
      // Equals override is defined here.
      return EntityType.FullName.GetHashCode() ^ DefaultEntitySetName.GetHashCode() ^
        DefaultEntityContainerName.GetHashCode() ^ DataSourceKeyName.GetHashCode() ^
        EntityProperties.GetAggregateHashCode();
    }

    private Func<Object> EntityConstructor {
      get { return _entityConstructor.Value; }
    }

    internal object[] DefaultValues {
      get { return _defaultValues.Value; }
    }

    public EntityGroup NullEntityGroup {
      get { return _nullEntityGroup.Value; }
    }

    private EntityGroup BuildNullEntityGroup() {
      // Complex types never get a null group.
      if (IsComplexObjectType) return null;
      var eg = EntityGroup.Create(_entityType);
      // The null group has verification, change tracking and change notification turned off and is
      // flagged as the null group.
      eg.VerificationEnabled = false;
      eg.ChangeTrackingEnabled = false;
      eg.ChangeNotificationEnabled = false;
      eg.IsNullGroup = true;
      return eg;
    }

    private List<ClientQueryPermissionsAttribute> GetClientQueryPermissionsAttributes() {
      // Inherited permission attributes from base types are included.
      return _entityType.GetCustomAttributes(typeof(ClientQueryPermissionsAttribute), true).Cast<ClientQueryPermissionsAttribute>().ToList();

    }

    internal DataEntityProperty GetPropertyForOrdinal(int ordinal) {
      // Throws if no data property has that ordinal.
      return DataProperties.First(dp => dp.Ordinal == ordinal);
    }

    private static byte[] EmptyByteArray = new byte[0];

    /// <summary>
    /// Gets the name of the entity source property
    /// </summary>
    /// <remarks> similar to EntityContainerName, this does not need to match a given property's SourceName value.  The DataSourceKeyName value
    ///  will be mapped to a set of data source for a context.</remarks>
    public static string GetDataSourceKeyName(Type entityType) {
      // Only an attribute declared on the type itself counts; one on a base type is ignored.
      var attr = Attribute.GetCustomAttribute(entityType, typeof(DataSourceKeyNameAttribute), false);
      if (attr == null) {
        return String.Empty;
      }
      var keyNameAttr = (DataSourceKeyNameAttribute)attr;
      return keyNameAttr.Name;
    }

    /// <summary>
    /// Gets the name of the default entity set.
    /// </summary>
    public static string GetDefaultEntitySetNameFromAttr(Type entityType) {
      // Unlike GetDataSourceKeyName, this lookup includes inherited attributes.
      var attr = Attribute.GetCustomAttribute(entityType, typeof(DefaultEntitySetNameAttribute));
      if (attr == null) {
        return string.Empty;
      }
      var defAttr = (DefaultEntitySetNameAttribute)attr;
      return defAttr.Name;
    }

  }
}
