using System;
using System.Collections.Generic;
using System.Data;
using FensaFen.Util;
using System.Reflection;
using System.Collections.ObjectModel;

namespace FensaFen.Persistence {
  /// <summary>Defines unique information about an entity type <see cref="Entity"/>.</summary>
  /// <remarks>Note that these are not <b>unique</b> descriptions since there can be multiple entity data types for the same runtime entity type.</remarks>
  /// <seealso cref="FensaFen.Persistence.Entity"/>
  /// <seealso cref="FensaFen.Persistence.EntityTable"/>
  [Serializable]
  public class EntityTypeInfo {

    #region EntityTypeKey class
    /// <summary>Defines uniqueness key for <see cref="EntityTypeInfo"/> per <see cref="Type"/> per <see cref="DataSourceExtension"/>.</summary>
    [Serializable]
    public class EntityTypeKey {
      /// <summary>
      /// Both fields are set only in the constructor, so a key's hash never changes while it sits
      /// in a dictionary.
      /// </summary>
      private Type mEntityType;
      private string mDataSourceExtension;

      #region Public Accessor methods
      /// <summary>Type of entity class this key can describe.</summary>
      public Type EntityType {
        get { return mEntityType; }
      }

      /// <summary>An extension to the <see cref="DataSourceKeyNameAttribute.Name">Name</see> 
      /// when mulitple physical data stores use the same logical data store name.<br/>
      /// Empty string is use when an extension is not specified.</summary>
      /// <remarks>Generally used to allow multi-tenant architecture for data stores (i.e. instances) and 
      /// application (i.e. web service) deployment.</remarks>
      public string DataSourceExtension {
        get { return mDataSourceExtension; }
      }
      #endregion Public Accessor methods

      #region Constructors

      /// <summary>Create a new instance using an entity and data source extension</summary>
      /// <param name="pEntityType">Type of Entity.</param>
      /// <param name="pDataSourceExtension">Extension, empty string is used if null.</param>
      public EntityTypeKey(Type pEntityType, string pDataSourceExtension) {
        if (pEntityType == null) throw new ArgumentNullException(" pType");
        mEntityType = pEntityType;
        // Null becomes an empty string, so Equals and GetHashCode can use the extension without a
        // null check. A null extension and an empty one give the same key.
        mDataSourceExtension = (pDataSourceExtension == null) ? string.Empty : pDataSourceExtension;
      }
      #endregion Constructors

      #region Overrides

      /// <summary> Compares two <see cref="EntityTypeKey"/> instances</summary>
      /// <param name="pObj"></param>
      /// <returns></returns>
      public override bool Equals(object pObj) {
        var key = pObj as EntityTypeKey;
        if (key == null) return false;
        // Types compare by reference. Extensions compare ordinally and case-sensitively, so "East"
        // and "east" give different keys.
        return EntityType == key.EntityType && DataSourceExtension.Equals(key.DataSourceExtension);
      }

      /// <summary> Returns the HashCode for this <see cref="EntityTypeKey"/> instance</summary>
      /// <returns></returns>
      public override int GetHashCode() {
        // Equal keys always give equal hashes, because both parts come from the same fields that
        // Equals compares.
        return mEntityType.GetHashCode() ^ mDataSourceExtension.GetHashCode();
      }
      #endregion Overrides
    } // class EntityTypeKey
    #endregion EntityTypeKey class

    #region Private fields

    /// <summary>
    /// Key and the prototype table are not serialized. Key must be set again after deserialization
    /// before EntityType, DataSourceExtension or PrototypeEntityTable is read.
    /// </summary>
    [NonSerialized]
    private EntityTypeKey mKey;
    private string mDynamicTypeKey;
    private string mDataSourceKeyName;
    [NonSerialized]
    private EntityTable mPrototypeEntityTable;
    private DataTable mTemplateDataTable;
    private TableMappingInfo mTableMappingInfo;
    private List<string> mPrimaryKeyColumnNames;
    private List<int> mPrimaryKeyColumnIndexes;
    private bool mCanQueryForSchema;
    private bool mCanQueryByPrimaryKey;
    /// <summary>
    /// This per-instance lock guards only the lazy creation of the prototype table. The static maps
    /// use msLockObject.
    /// </summary>
    private object mLocalLockObject = new object();

    // shared objects
    private static object msLockObject = new object();
    /// <summary>
    /// Together with the lock, this keeps the AssemblyResolve handler attached at most once per
    /// AppDomain.
    /// </summary>
    private static bool msTypeResolverRegistered;
    /// <summary>
    /// Maps a dynamic type key to its info. Only UpdateMap fills it, and only for DynamicEntity
    /// types.
    /// </summary>
    private static Dictionary<string, EntityTypeInfo> msDynamicTypeInfoMap = new Dictionary<string, EntityTypeInfo>();
    /// <summary>
    /// Holds one entry per pair of entity type and data source extension.
    /// </summary>
    private static Dictionary<EntityTypeKey, EntityTypeInfo> msTypeInfoMap = new Dictionary<EntityTypeKey, EntityTypeInfo>();
    #endregion Private fields

    #region Properties

    /// <summary>Unique key used to lookup instances for this type</summary>
    internal EntityTypeKey Key {
      get { return mKey; }
      set { mKey = value; }
    }

    /// <summary>The type of entity described by this instance.</summary>
    /// <remarks>Identical to the <see cref="EntityTypeKey.EntityType"/> for <see cref="Key"/></remarks>
    public Type EntityType {
      get { return mKey.EntityType; }
    }

    /// <summary>The logical data store name for this <see cref="EntityType"/></summary>
    public string DataSourceKeyName {
      get { return mDataSourceKeyName; }
    }

    /// <summary>An extension to the <see cref="DataSourceKeyNameAttribute.Name">Name</see>, null if <br/>
    /// when mulitple physical data stores use the same logical data store name.<br/>
    /// Empty string is use when an extension is not specified.</summary>
    /// <remarks>Generally used to allow multi-tenant architecture for data stores (i.e. instances) and <br/>
    /// application (i.e. web service) deployment.</remarks>
    public string DataSourceExtension {
      get { return mKey.DataSourceExtension; }
    }

    /// <summary>The Uqiue typekey for this dynamic type</summary>
    public string DynamicTypeKey {
      get { return mDynamicTypeKey; }
    }

    /// <summary>The names of the primary key columns as <see cref="ReadOnlyCollection&lt;String&gt;"/></summary>
    public IList<string> PrimaryKeyColumnNames {
      // Returns a read-only wrapper over the live list, so later changes to the list show through.
      // It is null when the info was built without column names.
      get { return mPrimaryKeyColumnNames == null ? null : mPrimaryKeyColumnNames.AsReadOnly(); }
    }

    /// <summary>The indexes of the primary key columns as <see cref="ReadOnlyCollection&lt;String&gt;"/></summary>
    public IList<int> PrimaryKeyColumnIndexes {
      get { return mPrimaryKeyColumnIndexes == null ? null : mPrimaryKeyColumnIndexes.AsReadOnly(); }
    }

    /// <summary>
    /// The prototype table that we use to define default values for this type of entity.
    /// This table also provides us global access to the EntityColumns in case we need this.
    /// </summary>
    /// <value>EntityTable</value>
    public EntityTable PrototypeEntityTable {
      get {
        lock (mLocalLockObject) {

          // Built on first read. The lock keeps two threads from each building a table.
          if (mPrototypeEntityTable == null) {
            mPrototypeEntityTable = EntityTable.CreateTable(mKey.EntityType);
            mPrototypeEntityTable.InitializeSchemaFromMap();
            mPrototypeEntityTable.UpdateDefaultValues();

            // The schema was already built from the map above, so tables in deferred mode are
            // marked initialized here.
            if (mPrototypeEntityTable.TableMappingInfo.SchemaInitializationMode == SchemaInitializationMode.Deferred) {
              mPrototypeEntityTable.IsSchemaInitialized = true;
            }
          }
          return mPrototypeEntityTable;
        }

      }
    }

    /// <summary>A template data table which may be used to rapidly initialize the PrototypeEntityTable</summary>
    public DataTable TemplateDataTable {
      get { return mTemplateDataTable; }
    }

    /// <summary>Contains AssemblyQualifiedTypeName, and name mappings between XML data and EntityColumns</summary>
    public TableMappingInfo TableMappingInfo {
      get { return mTableMappingInfo; }
    }

    /// <summary>Indicates whether this type can be used in schema only queries.</summary>
    public bool CanQueryForSchema {
      get { return mCanQueryForSchema; }
    }

    /// <summary>Indicates wether <see cref="FensaFen.Persistence.Rdb.RdbDataService.QueryByPrimaryKeys"/> can used with this type</summary>
    public bool CanQueryByPrimaryKey {
      get { return mCanQueryByPrimaryKey; }
    }

    #endregion Properties

    #region Static methods

    /// <summary>
    /// Returns the data source name for a given entity type.
    /// </summary>
    /// <param name="pEntityType">An <see cref="Entity"/> type</param>
    /// <returns>The name of a <see cref="FensaFen.Util.IDataSourceKey"/></returns>
    public static string GetDataSourceKeyName(Type pEntityType) {
      return GetByType(pEntityType).DataSourceKeyName;
    }

    /// <summary>Find or build the appropriate EntityTypeInfo for the supplied Type.</summary>
    /// <param name="pEntityType"></param>
    public static EntityTypeInfo GetByType(Type pEntityType) {
      return GetByType(pEntityType, string.Empty);
    }

    /// <summary>
    /// Returns a matching <see cref="EntityTypeInfo"/> instance based on type and datasource extension.
    /// </summary>
    /// <param name="pEntityType">The entity type</param>
    /// <param name="pDataSourceExtension">An extension to the data source key name.</param>
    /// <returns>A matching <see cref="EntityTypeInfo"/></returns>
    public static EntityTypeInfo GetByType(Type pEntityType, string pDataSourceExtension) {
      EntityTypeInfo entityTypeInfo = null;
      EntityTypeKey key = new EntityTypeKey(pEntityType, pDataSourceExtension);
      lock (msLockObject) {
        // An exact match on type and extension returns the cached instance.
        if (msTypeInfoMap.TryGetValue(key, out entityTypeInfo)) {
          return entityTypeInfo;
        } else {

          // no key lookup means the datasourcename wasn't in the key
          if (typeof(DynamicEntity).IsAssignableFrom(pEntityType)) {

            // There should always be a parent EntityTypeInfo for any DynamicTypes.
            key = new EntityTypeKey(pEntityType, string.Empty);
            if (msTypeInfoMap.TryGetValue(key, out entityTypeInfo)) {

              // But if this is a extended datasource ... need to create a new TypeInfo with the appropriate datasourcename key
              entityTypeInfo = new EntityTypeInfo(entityTypeInfo, pDataSourceExtension);
              // UpdateMap takes its own lock on msTypeInfoMap while msLockObject is still held
              // here.
              entityTypeInfo.UpdateMap();
              return entityTypeInfo;
            } else {
              throw new ArgumentException("unable to return EntityTypeInfo for type: " + pEntityType.FullName, "pEntityType");
            }
          } 
          // For non-dynamic types the key is still the caller's original type and extension.
          return BuildTypeInfo(key);
        }
      }
    }

    /// <summary>
    /// Retrieve the <see cref="EntityTypeInfo"/> for the specified
    /// <see cref="EntityTypeInfo.DynamicTypeKey"/> string.
    /// </summary>
    /// <param name="pDynamicTypeKey">The dynamic type key</param>
    /// <returns>An <see cref="EntityTypeInfo"/> instance</returns>
    public static EntityTypeInfo GetByDynamicTypeKey(string pDynamicTypeKey) {
      EntityTypeInfo entityTypeInfo = null;
      // Returns null when the key is unknown. A null key throws ArgumentNullException from the
      // dictionary.
      msDynamicTypeInfoMap.TryGetValue(pDynamicTypeKey, out entityTypeInfo);
      return entityTypeInfo;
    }

    /// <summary>
    /// Retrieve the <see cref="EntityTypeInfo"/> for the specified dynamic assembly.
    /// </summary>
    /// <param name="pAssemblyName">The display name of the asembly</param>
    /// <returns>An <see cref="EntityTypeInfo"/> instance</returns>
    public static EntityTypeInfo GetByDynamicAssemblyName(string pAssemblyName) {
      return GetByDynamicTypeKey(ConvertDynamicAssemblyNameToTypeKey(pAssemblyName));
    }

    /// <summary>Converts dynamic assembly name to a dynamic type key.</summary>
    /// <param name="pAssemblyName"></param>
    /// <returns></returns>
    public static string ConvertDynamicAssemblyNameToTypeKey(string pAssemblyName) {
      // Cuts at the first occurrence of the marker. For example, "Orders_FensaFenDyn" gives
      // "Orders". Names without the marker give an empty string, which is then looked up like any
      // other key.
      int index = pAssemblyName.IndexOf("_FensaFen");
      if (index == -1) {
        return string.Empty;
      } else {
        return pAssemblyName.Substring(0, index);
      }
    }

    /// <summary>
    /// Get <see cref="T:IEnumerable&lt;EntityTypeInfo&gt;"/> for defined dynamic entity types.
    /// </summary>
    /// <returns>IEnumerator to walk the collection.</returns>
    public static IEnumerable<EntityTypeInfo> GetAllDynamicTypes() {
      lock (msTypeInfoMap) {
        return new List<EntityTypeInfo>(msDynamicTypeInfoMap.Values);
      }
    }

    /// <summary>
    /// Get the prototype or template <see cref="EntityTable"/> instance associated with a given entity type.
    /// </summary>
    /// <param name="pEntityType">The entity type to use to locate an <seealso cref="EntityTypeInfo"/>. This instance determines the entity row type use to create the <see cref="EntityTable"/> which will be returned.</param>
    /// <returns>The <see cref="EntityTable"/> instance for the specified row type. NOTE: this is a reference to a prototype or template <see cref="EntityTable"/> instance which MUST NOT be modified.</returns>
    public static EntityTable GetPrototypeTable(Type pEntityType) {
      return GetPrototypeTable(pEntityType, string.Empty);
    }

    /// <summary>
    /// Get the prototype or template <see cref="EntityTable"/> instance associated with a given entity type.
    /// </summary>
    /// <param name="pEntityType">The entity type to use to locate an <seealso cref="EntityTypeInfo"/>. This instance determines the entity row type use to create the <see cref="EntityTable "/>which will be returned.</param>
    /// <param name="pDataSourceExtension">The DataSourceName for this EntityType</param>
    /// <returns>The <see cref="EntityTable"/> instance for the specified row type. NOTE: this is a reference to a prototype or template <see cref="EntityTable"/> instance which MUST NOT be modified.</returns>
    public static EntityTable GetPrototypeTable(Type pEntityType, string pDataSourceExtension) {
      return GetByType(pEntityType, pDataSourceExtension).PrototypeEntityTable;
    }

    /// <summary>
    /// Set the prototype <see cref="EntityTable"/> instance associated with a given entity type.
    /// </summary>
    /// <param name="pEntityTable">The <see cref="EntityTable"/> instance</param>
    /// <param name="pDataSourceExtension">The DataSourceName for this EntityType</param>
    public static void SetPrototypeTable(EntityTable pEntityTable, string pDataSourceExtension) {
      // Tables without a primary key are ignored, and the cached prototype stays unchanged.
      if (pEntityTable.PrimaryKey.Length == 0) return;
      // Resolved before taking the lock, since GetByType takes msLockObject itself.
      var ti = GetByType(pEntityTable.RowType, pDataSourceExtension);
      lock (msLockObject) {
        ti.mPrototypeEntityTable = pEntityTable;
      }
    }

    #endregion

    #region Construction

    /// <summary>Registers the resolver for dynamic entity assemblies.</summary>
    static EntityTypeInfo() {
      lock (msLockObject) {
        if (!msTypeResolverRegistered) {
          msTypeResolverRegistered = true;
          // Lets the runtime find dynamic entity assemblies by mapping the requested name to a
          // registered EntityTypeInfo.
          AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveHandler);
        }
      }
    }

    /// <summary>Create a new non-extended <see cref="EntityTypeInfo"/> for an Entity class</summary>
    /// <param name="pDynamicTypeKey">The dynamic type key.</param>
    /// <param name="pDataSourceKeyName">A <see cref="FensaFen.Util.IDataSourceKey"/> name.</param>
    public EntityTypeInfo(string pDynamicTypeKey, string pDataSourceKeyName) {
      // Both keys are required. Null or empty throws.
      if (string.IsNullOrEmpty(pDynamicTypeKey))  throw new ArgumentNullException(pDynamicTypeKey);
      if (string.IsNullOrEmpty(pDataSourceKeyName)) throw new ArgumentNullException(pDataSourceKeyName);
      mDynamicTypeKey = pDynamicTypeKey;
      mDataSourceKeyName = pDataSourceKeyName;
      // Instances built this way are not queried by primary key or for schema. Only the overloads
      // that take a mapping plus key columns turn these on.
      mCanQueryByPrimaryKey = false;
      mCanQueryForSchema = false;
    }

    /// <summary>Create a new non-extenteded <see cref="EntityTypeInfo"/> for an Entity class using Primary Key column names as parameters</summary>
    /// <param name="pDynamicTypeKey">The dynamic type key.</param>
    /// <param name="pDataSourceKeyName">A <see cref="FensaFen.Util.IDataSourceKey"/> name.</param>
    /// <param name="pPrimaryKeyColumnNames">Primary key colulmn names.</param>
    public EntityTypeInfo(string pDynamicTypeKey, string pDataSourceKeyName, params string[] pPrimaryKeyColumnNames)
      : this(pDynamicTypeKey, pDataSourceKeyName) {
      // The params array is copied into a new list, so later changes to the caller's array have no
      // effect here.
      mPrimaryKeyColumnNames = new List<string>(pPrimaryKeyColumnNames);
    }

    /// <summary>Create a new non-extenteded <see cref="EntityTypeInfo"/> for an Entity class using Primary Key column indexes as parameters</summary>
    /// <param name="pDynamicTypeKey">The dynamic type key.</param>
    /// <param name="pDataSourceKeyName">A <see cref="FensaFen.Util.IDataSourceKey"/> name.</param>
    /// <param name="pPrimaryKeyColumnIndexes">Primary key colulmn indexes.</param>
    public EntityTypeInfo(string pDynamicTypeKey, string pDataSourceKeyName, params int[] pPrimaryKeyColumnIndexes)
      : this(pDynamicTypeKey, pDataSourceKeyName) {
      mPrimaryKeyColumnIndexes = new List<int>(pPrimaryKeyColumnIndexes);
    }

    /// <summary>Create a new non-extenteded <see cref="EntityTypeInfo"/> for an Entity class, with the given table schema</summary>
    /// <param name="pDynamicTypeKey">The dynamic type key.</param>
    /// <param name="pDataSourceKeyName">A <see cref="FensaFen.Util.IDataSourceKey"/> name.</param>
    /// <param name="pTemplateDataTable">Schema to apply to new entities. The schema will dictate the names of the columns entities of this type will contain.</param>
    public EntityTypeInfo(string pDynamicTypeKey, string pDataSourceKeyName, DataTable pTemplateDataTable)
      : this(pDynamicTypeKey, pDataSourceKeyName, pTemplateDataTable, null) {
    }

    /// <summary>Create a new non-extenteded <see cref="EntityTypeInfo"/> for an Entity class, with the given table schema and table mapping.</summary>
    /// <param name="pDynamicTypeKey">The dynamic type key.</param>
    /// <param name="pDataSourceKeyName">A <see cref="FensaFen.Util.IDataSourceKey"/> name.</param>
    /// <param name="pTemplateDataTable">Schema to apply to new entities.</param>
    /// <param name="pTableMappingInfo">The table mapping information.</param>
    public EntityTypeInfo(string pDynamicTypeKey, string pDataSourceKeyName, DataTable pTemplateDataTable, TableMappingInfo pTableMappingInfo)
      : this(pDynamicTypeKey, pDataSourceKeyName) {

      if (pTemplateDataTable != null) {
        // Clone copies the schema only, not the rows. The fixed name keeps the template's name
        // independent of the source table.
        mTemplateDataTable = pTemplateDataTable.Clone();
        mTemplateDataTable.TableName = "TemplateTable";
      }
      if (pTableMappingInfo != null) {
        // Cloned so the caller can change its mapping later without affecting this info.
        mTableMappingInfo = (TableMappingInfo)pTableMappingInfo.Clone();
      }
    }

    /// <summary>Create a new non-extenteded <see cref="EntityTypeInfo"/> for an Entity class using a Table mapping and with Primary Key column indexes as parameters</summary>
    /// <param name="pDynamicTypeKey">The dynamic type key.</param>
    /// <param name="pDataSourceKeyName">A <see cref="FensaFen.Util.IDataSourceKey"/> name.</param>
    /// <param name="pTableMappingInfo">The table mapping information.</param>
    /// <param name="pPrimaryKeyColumnIndexes">Primary key colulmn indexes.</param>
    public EntityTypeInfo(string pDynamicTypeKey, string pDataSourceKeyName, TableMappingInfo pTableMappingInfo, params int[] pPrimaryKeyColumnIndexes)
      : this(pDynamicTypeKey, pDataSourceKeyName) {

      if (pTableMappingInfo != null) {
        mTableMappingInfo = (TableMappingInfo)pTableMappingInfo.Clone();
      }
      mPrimaryKeyColumnIndexes = new List<int>(pPrimaryKeyColumnIndexes);
      mCanQueryForSchema = true;
      mCanQueryByPrimaryKey = true;
    }

    /// <summary>Create a new non-extenteded <see cref="EntityTypeInfo"/> for an Entity class using a Table mapping and with Primary Key column names as parameters</summary>
    /// <param name="pDynamicTypeKey">The dynamic type key.</param>
    /// <param name="pDataSourceKeyName">A <see cref="FensaFen.Util.IDataSourceKey"/> name.</param>
    /// <param name="pTableMappingInfo">The table mapping information.</param>
    /// <param name="pPrimaryKeyColumnNames">Primary key colulmn names.</param>
    public EntityTypeInfo(string pDynamicTypeKey, string pDataSourceKeyName, TableMappingInfo pTableMappingInfo, params string[] pPrimaryKeyColumnNames)
      : this(pDynamicTypeKey, pDataSourceKeyName) {

      if (pTableMappingInfo != null) {
        mTableMappingInfo = (TableMappingInfo)pTableMappingInfo.Clone();
      }
      mPrimaryKeyColumnNames = new List<string>(pPrimaryKeyColumnNames);
      mCanQueryForSchema = true;
      mCanQueryByPrimaryKey = true;
    }

    /// <summary>
    /// Used only by BuildTypeInfo's object initializer, which sets Key and the data source name.
    /// </summary>
    private EntityTypeInfo() { }

    #endregion Construction

    // extend one of the base EntityTypeInfos to with a new datasource extension
    private EntityTypeInfo(EntityTypeInfo pInfo, string pDataSourceExtension) {
      // The source must already have a key. The public constructors leave Key unset.
      if (pInfo.Key == null) throw new ArgumentException("Unable to create a copy of dynamic type: " + pInfo.DynamicTypeKey);
      mDynamicTypeKey = pInfo.mDynamicTypeKey;
      mDataSourceKeyName = pInfo.mDataSourceKeyName;
      if (pInfo.TemplateDataTable != null) {
        mTemplateDataTable = pInfo.mTemplateDataTable.Clone();
      }
      if (pInfo.mPrototypeEntityTable != null) {
        // The template, the prototype and the mapping are cloned for each extension. The key
        // column lists below are shared with the source instance.
        mPrototypeEntityTable = (EntityTable)pInfo.mPrototypeEntityTable.Clone();
      }
      if (pInfo.mPrimaryKeyColumnIndexes != null) {
        mPrimaryKeyColumnIndexes = pInfo.mPrimaryKeyColumnIndexes;
      }
      if (pInfo.mPrimaryKeyColumnNames != null) {
        mPrimaryKeyColumnNames = pInfo.mPrimaryKeyColumnNames;
      }
      if (pInfo.mTableMappingInfo != null) {
        mTableMappingInfo = (TableMappingInfo)pInfo.mTableMappingInfo.Clone();
      }
      mCanQueryByPrimaryKey = pInfo.CanQueryForSchema;
      mCanQueryForSchema = pInfo.CanQueryForSchema;
      // Same entity type as the source, with the new extension.
      mKey = new EntityTypeKey(pInfo.Key.EntityType, pDataSourceExtension);
    }

    /// <summary>Register this TypeInfo in the TypeInfoMaps</summary>
    internal void UpdateMap() {
      // Only the first instance registered for a key is kept. GetByType still returns the instance
      // it built, even when another one was registered first.
      lock (msTypeInfoMap) {
        // see if it already exists then it was created by another thread in the meantime and we can just return
        if (!msTypeInfoMap.ContainsKey(Key)) {
          msTypeInfoMap[Key] = this;
          // Dynamic types are also indexed by DynamicTypeKey so the assembly resolver can find
          // them. A later entry with the same dynamic key replaces the earlier one.
          if (typeof(DynamicEntity).IsAssignableFrom(EntityType)) {
            msDynamicTypeInfoMap[DynamicTypeKey] = this;
          }
        }
      }
    }

    /// <summary>
    /// Builds a new instance for non-dynamic entity types
    /// </summary>
    /// <param name="pKey">The entity type key</param>
    /// <remarks>Note: this should only be called from GetByType as private.</remarks>
    private static EntityTypeInfo BuildTypeInfo(EntityTypeKey pKey) {
      // typeInfo.Key.DataSourceKeyNameExtension must be null because this is not a DynamicEntity
      var ti = new EntityTypeInfo { Key = pKey, mDataSourceKeyName = CalcDataSourceKeyName(pKey.EntityType) };

      // NOTE: We CAN query by PK for the schema if ...

      // * "pure" CLR entity that isn't a StoredProcEntity
      // * Table or View entity
      //      NOT a StoredProcEntity since these must have their own queries provided
      //      NOT a WS.IWsEntity because there is no local schema to query.
      bool canQuery = true;
      // Stored-procedure and web-service entities can't be queried by primary key or for schema.
      if (IsStoredProcEntityType(pKey.EntityType)) {
        canQuery = false;
      }
      if (IsWsEntityType(pKey.EntityType)) {
        canQuery = false;
      }
      ti.mCanQueryForSchema = canQuery;
      ti.mCanQueryByPrimaryKey = canQuery;
      ti.UpdateMap();
      return ti;
    }

    // check for a Query class nested in the entity type's base class.
    private static bool IsStoredProcEntityType(Type pType) {
      // Looks for the nested query class on the base class, not on the type itself.
      return (pType.BaseType.GetNestedType("StoredProcRdbQuery") != null);
    }

    private static bool IsWsEntityType(Type pType) {
      // Matched by the full interface name, so no reference to the WS assembly is needed.
      return (pType.GetInterface("FensaFen.Persistence.WS.IWsEntity") != null);
    }

    // dataSourceKeyNameExtension is not included in the dataSourceKeyName returned.
    private static string CalcDataSourceKeyName(Type pEntityType) {
      // The attribute wins. Otherwise a throwaway table is created just to read its data source
      // name.
      Attribute attr = Attribute.GetCustomAttribute(pEntityType, typeof(DataSourceKeyNameAttribute));
      if (attr != null) {
        return ((DataSourceKeyNameAttribute)attr).Name;
      } else {
        EntityTable prototype = EntityTable.CreateTable(pEntityType);
        return prototype.DataSourceKeyName;
      }
    }

    /// <summary>
    /// Handle assembly resolution requests for unknown dynamic assemblies.  
    /// </summary>
    /// <param name="pSender"></param>
    /// <param name="pArgs"></param>
    /// <returns></returns>
    private static Assembly AssemblyResolveHandler(object pSender, ResolveEventArgs pArgs) {
      // Unknown names return null, so other handlers or default probing can still resolve them.
      EntityTypeInfo info = GetByDynamicAssemblyName(pArgs.Name);
      if (info != null) {
        return info.EntityType.Assembly;
      }
      return null;
    }

    /// <summary>
    /// Clear shared members for testing.
    /// </summary>
    public static void ClearStaticsForTesting() {
      // Only the two maps are cleared. The resolver stays attached, and instances already handed
      // out keep their prototype tables.
      msDynamicTypeInfoMap.Clear();
      msTypeInfoMap.Clear();
    }
  }
}
