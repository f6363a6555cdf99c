using System;
  using System.Data;
  using System.Data.Common;
  using System.Diagnostics.CodeAnalysis;
  using System.Reflection;
  using System.Runtime.Serialization;
  using System.ComponentModel;
  using System.Collections.Generic;

  using FensaFen.Util;

  namespace FensaFen.Persistence {
  /// <summary>
  /// This class functions as a table that can store <see cref="Entity"/> objects. 
  /// </summary>
  [Serializable]
  public class EntityTable : DataTable {

    /// <summary>
    /// Used to specify the SqlServer-based update command that should be executed by a 
    /// <see cref="PersistenceManager"/> instance that is configured to use this table.
    /// </summary>
    public const string SqlUpdateToken = "sqlUpdate";

    /// <summary>
    /// Used to specify the SqlServer-based insert command that should be executed by a
    /// <see cref="PersistenceManager"/> instance that is configured to use this table.
    /// </summary>
    public const string SqlInsertToken = "sqlInsert";

    private Entity mPrototypeEntity;
    private PersistenceManager mPersistenceManager;
    private string mLastColumnChanged;
    private IList<Entity> mTrackChangesList;
    private bool mSuppressChangeEvents;
    private bool mIsSchemaInitialized;
    private TableMappingInfo mTableMappingInfo;
    private IDataSourceKey mDataSourceKey;

    /// <summary>
    /// Gets or sets the <see cref="DataTableMapping"/> for this <see cref="EntityTable"/>, held by its
    /// <see cref="TableMappingInfo"/>.
    /// </summary>
    public DataTableMapping TableMapping {
      get {
        return this.TableMappingInfo.TableMapping;
      }
      set {
        this.TableMappingInfo.TableMapping = value;
      }
    }

    /// <summary>
    /// Gets or sets the <see cref="TableMappingInfo"/> for this <see cref="EntityTable"/>. If not set, this object
    /// will create a default mapping (where all remote and local table and column names match) the first time it is needed.
    /// </summary>
    public TableMappingInfo TableMappingInfo {
      get {
        // The mapping is created lazily and then updated by the override hook. A value assigned
        // through the setter skips the update step.
        if (mTableMappingInfo == null) {
          mTableMappingInfo = CreateTableMappingInfo();
          UpdateTableMappingInfo();
        }
        return mTableMappingInfo;
      }
      set {
        mTableMappingInfo = value;
      }
    }

    /// <summary>
    /// Throws in the base class; must be overridden in concrete subclasses.
    /// </summary>
    public virtual string DataSourceKeyName {
      get {
        throw new NotImplementedException("This method must be implemented on all concrete subclasses of EntityTable");
      }
    }

    /// <summary>
    /// Returns an Entity object that has its properties initialized 
    /// to default values. The system uses the prototype Entity to construct new
    /// Entities. If you need to initialize any properties, you should 
    /// override this method and return a prototype Entity with the desired values. 
    /// </summary>
    public Entity PrototypeEntity {
      get {
        if (mPrototypeEntity == null) {
          // This is created once from NewRow and is never added to Rows, so it serves as a
          // detached template for default values.
          mPrototypeEntity = (Entity) NewRow();
        }
        return mPrototypeEntity;
      }
    }

    /// <summary>
    /// Returns true if one of the table's primary keys has AutoIncrement=true
    /// </summary>
    public bool HasAutoIncrementPrimaryKey {
      get {
        foreach (DataColumn column in PrimaryKey) {
          if (column.AutoIncrement) {
            return true;
          }
        }
        return false;
      }
    }

    /// <summary>
    /// Returns the Type of the Entity that can be stored in this EntityTable
    /// </summary>
    public Type RowType {
      get {return GetRowType();}
    }

    /// <summary>
    /// Returns the PersistenceManager holding this table.
    /// </summary>
    public PersistenceManager PersistenceManager {
      get {
        if (mPersistenceManager == null) {
          if (DataSet == null) {
            return null;
          }
          // The manager is read from the owning DataSet's extended properties and cached. It stays
          // null while the table has no DataSet, and that null result is not cached.
          mPersistenceManager =
            (PersistenceManager) DataSet.ExtendedProperties["PersistenceManager"];
        }
        return mPersistenceManager;
      }
    }

    /// <summary>
    /// True if the table should not notify its Entities when it is modified.
    /// </summary>
    public bool SuppressChangeEvents {
      get {return mSuppressChangeEvents;}
      set {mSuppressChangeEvents = value;}
    }

    /// <summary>
    /// True if the table has been fully initialized.
    /// </summary>
    public bool IsSchemaInitialized {
      get {return mIsSchemaInitialized;}
      set {mIsSchemaInitialized = value;}
    }

    #region Class constructors

    /// <summary>
    /// Constructor.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
    protected internal EntityTable() {
      Init();
    }

    /// <summary>
    /// Sets the table name from the Entity type stored in this table.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
    protected void Init() {
      var entityType = this.GetRowType();
      if (entityType != null) {
        // Init runs from both constructors, so a subclass whose GetRowType returns null keeps the
        // DataTable's default name.
        this.TableName = GetTableName(entityType);
      }
    }

    /// <summary>
    /// Serialization constructor.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
    protected EntityTable(SerializationInfo pInfo, StreamingContext pContext) : 
      base (pInfo, pContext) {
      Init();
    }

    #endregion

    /// <summary>
    /// Produces a copy of this table with the same schema.
    /// </summary>
    /// <returns>The copy of this table, a new instance of EntityTable.</returns>
    public override DataTable Clone() {
      var clone = (EntityTable) base.Clone();
      clone.mIsSchemaInitialized = mIsSchemaInitialized;
      clone.mSuppressChangeEvents = mSuppressChangeEvents;
      // The mapping info and source key are shared with the clone by reference, not copied.
      clone.mTableMappingInfo = this.mTableMappingInfo;
      clone.mDataSourceKey = this.mDataSourceKey;
      return clone;
    }

    /// <summary>
    /// The member to override if you want to construct a custom implementation of <see cref="TableMappingInfo"/>.
    /// </summary>
    /// <returns>The <see cref="TableMappingInfo"/> created by this method.</returns>
    protected virtual TableMappingInfo CreateTableMappingInfo() {
      return new TableMappingInfo(this);
    }

    /// <summary>
    /// The member to override if you want to update <see cref="TableMappingInfo"/> based on transforms configured
    /// with the <see cref="TableMappingManager"/>.
    /// Update <see cref="TableMappingInfo"/> before the <see cref="DataTableMapping"/> has been finalized, otherwise transforms
    /// to the <see cref="DataTableMapping"/> may be lost.
    /// </summary>
    protected virtual void UpdateTableMappingInfo() {
    }

    /// <summary>
    /// Override to perform any customized per-column initializations.
    /// </summary>
    public virtual void InitColumnProperties() {
    }

    /// <summary>
    /// Allows the developer to initialize anything when a particular entity class is loaded.
    /// </summary>
    public virtual void InitializeClass() {
    }
    /// <summary>
    /// Returns the "standard" name for an EntityTable table based on the name of its Entity class.
    /// </summary>
    /// <param name="pEntityType"></param>
    /// <returns></returns>
    public static string GetTableName(Type pEntityType) {
      // Example: type A.B.Order becomes table A:B:Order.
      return pEntityType.FullName.Replace('.', ':');
    }
    /// <summary>
    /// Returns whether the specified type has the static "GetTableType" method that 
    /// is used to determine what type of table should be used for persistence.
    /// </summary>
    /// <param name="pEntityType"></param>
    /// <returns></returns>
    public static bool IsConcreteSubtype(Type pEntityType) {
      return pEntityType.GetMethod("GetTableType", BindingFlags.FlattenHierarchy | BindingFlags.Static | BindingFlags.Public) != null;
    }
    /// <summary>
    /// Returns the <see cref="EntityTable"/> subtype associated with an <see cref="Entity"/>.
    /// </summary>
    /// <param name="pEntityType"></param>
    /// <returns></returns>
    public static EntityTable CreateTable(Type pEntityType) {
      if (typeof (DynamicEntity).IsAssignableFrom(pEntityType)) {
        return new DynamicEntityTable(pEntityType);
      }
      Type tableType = GetTableType(pEntityType);
      // The type returned by GetTableType must be an EntityTable subclass with a public
      // parameterless constructor, or the cast or CreateInstance throws.
      return (EntityTable) Activator.CreateInstance(tableType);
    }
    /// <summary>
    /// Returns the <see cref="EntityTable"/> type associated with the specified Entity type.
    /// </summary>
    /// <param name="pEntityType"></param>
    /// <returns></returns>
    [SuppressMessage("Microsoft.Usage", "CA1062:ValidateArgumentsOfPublicMethods", MessageId="0")]
    public static Type GetTableType(Type pEntityType) {
      var entityTypeMethod = pEntityType.GetMethod("GetTableType", BindingFlags.FlattenHierarchy | BindingFlags.Static | BindingFlags.Public);
      if (entityTypeMethod == null) {
        throw new FensaFenException("Unable to locate the public static method 'GetTableType' on " + pEntityType.FullName);
      }
      object[] parameters = new Object[] {};
      // The static method is invoked with no target and no arguments; the result must be a Type,
      // or the cast throws.
      Type result = (Type) entityTypeMethod.Invoke(null, parameters);
      return result; 
    }

    /// <summary>
    /// Used if string-based access to table column names is desired.
    /// If pErrIfNotFound is false, then no error is raised if the column is not found, 
    /// and a null column is returned instead.
    /// </summary>
    /// <param name="pColumnName"></param>
    /// <param name="pErrIfNotFound"></param>
    /// <returns></returns>
    [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
    public DataColumn GetColumn(string pColumnName, bool pErrIfNotFound) {
      DataColumn column = this.Columns[pColumnName];
      if (column == null && pErrIfNotFound) {
        throw new FensaFenException("Unable to locate column '{0}' in Object '{1}'", pColumnName,
          this.GetType().FullName);
      }
      return column;
    }

    /// <summary>
    /// Returns the column name of the data column on a remote data source when this
    /// <see cref="EntityTable"/> is being loaded with data from the data source.
    /// </summary>
    /// <param name="pEntityColumn">The <see cref="EntityColumn"/> for which you want to produce a column name.</param>
    /// <returns>A <see cref="string"/> that corresponds with the column name of the data column on a remote data source.</returns>
    public string GetDataSourceColumnName(EntityColumn pEntityColumn) {
      DataColumn dataColumn = this.Columns[pEntityColumn.ColumnName];
      return this.GetDataSourceColumnName(dataColumn);
    }

    /// <summary>
    /// Returns the column name of the data column on a remote data source when this
    /// <see cref="EntityTable"/> is being loaded with data from the data source.
    /// </summary>
    /// <param name="pDataColumn">The <see cref="DataColumn"/> for which you want to produce a column name.</param>
    /// <returns>A <see cref="string"/> that corresponds with the column name of the data column on a remote data source.</returns>
    public string GetDataSourceColumnName(DataColumn pDataColumn) {
      // A null column or a column with no mapping both give an empty string rather than an error.
      if (pDataColumn == null) return string.Empty;
      IColumnMapping columnMapping = ((IColumnMappingCollection) this.TableMapping.ColumnMappings).GetByDataSetColumn(pDataColumn.ColumnName);
      if (columnMapping == null) {
        return string.Empty;
      } else {
        return columnMapping.SourceColumn;
      }
    }

    /// <summary>
    /// Update column mappings based on supplied source key. 
    /// </summary>
    /// <param name="pDataSourceKey"></param>
    public void UpdateSourceMapping(IDataSourceKey pDataSourceKey) {
      // The interceptor runs only when the key is not null and differs from the last key applied,
      // so repeated calls with the same key do nothing.
      if (pDataSourceKey != null && !pDataSourceKey.Equals(mDataSourceKey)) {
        mDataSourceKey = pDataSourceKey;
        DataSourceMappingInterceptor.Instance.UpdateSourceMapping(pDataSourceKey,this);
      }
    }
    
    internal void UpdateDefaultValues() {
      foreach (DataColumn column in this.Columns) {
        // Only non-nullable columns without a default get one, so inserting a new row does not
        // fail on a null value.
        if (!column.AllowDBNull && column.DefaultValue == DBNull.Value) {
          if (column.AutoIncrement) {
            // An auto-increment primary key column generates its own values and is skipped. An
            // auto-increment column outside the key also receives no default.
            if (Array.IndexOf(column.Table.PrimaryKey, column) != -1)
              continue;
          } else {
            column.DefaultValue = EntityTable.GetDefaultValue(column.DataType);
          }
        }
      }
    }

    private static object GetDefaultValue(Type pType) {
      if (pType == typeof(string)) {
        return String.Empty;
      } else if (pType == typeof(Int32)) {
        return 0;
      } else if (pType == typeof(byte)) {
        return (byte) 0;
      } else if (pType == typeof(System.Int64)) {
        return (Int64) 0;
      } else if (pType == typeof(System.Int16)) {
        return (Int16) 0;
      } else if (pType == typeof(Double)) {
        return (Double) 0;
      } else if (pType == typeof(Single)) {
        return (Single) 0;
      } else if (pType == typeof(Decimal)) {
        return (Decimal) 0;
      } else if (pType == typeof(bool)) {
        return false;
      } else if (pType == typeof(DateTime)) {
        // DateTime defaults to the date when the defaults are filled in, not when a row is
        // created.
        return DateTime.Today;
      } else if (pType == typeof(Guid)) {
        return Guid.Empty;
      } else {
        // Any other type keeps DBNull, so such a column can still fail the not-null check.
        return DBNull.Value;
      }
    }

    internal void BeginTrackChanges(IList<Entity> pEntitiesList) {
      this.mTrackChangesList = pEntitiesList;
    }

    internal void EndTrackChanges() {
      this.mTrackChangesList = null;
    }

    internal void InitializeSchemaFromMap() {
      // Dynamic tables, and tables whose schema comes from the data source, do not build their
      // columns from the entity type.
      if (this is DynamicEntityTable ||
          (TableMappingInfo != null && TableMappingInfo.SchemaInitializationMode == SchemaInitializationMode.FromDataSource)) return;

      // Create columns and primary key columns
      var primaryKeyColumns = new List<DataColumn>();

      // Columns
      foreach (var entityColumn in EntityColumn.GetEntityColumns(this.RowType)) {
        // Columns.Add throws if the name already exists, so this should run only on a table that
        // has no columns yet.
        var dataColumn = this.Columns.Add(entityColumn.ColumnName);
        dataColumn.DataType = entityColumn.DataType;
        dataColumn.AllowDBNull = entityColumn.IsNullable;
        dataColumn.AutoIncrement = entityColumn.IsAutoIncrementing;
        if (entityColumn.IsPrimaryKeyColumn)
          primaryKeyColumns.Add(dataColumn);
      }

      // Name
      this.TableName = GetTableName(this.RowType);

      // Primary key
      this.PrimaryKey = primaryKeyColumns.ToArray();

      // Do initialization of EntityColumns
      InitColumnProperties();
    }

    /// <summary>
    /// Updates column properties and the primary key of the table's existing columns
    /// based on the entity schema.
    /// </summary>
    public virtual void UpdateSchemaFromMap() {

      // Primary key
      var primaryKeyColumns = new List<DataColumn>();
      foreach (DataColumn dataColumn in this.Columns) {
        var entityColumn = EntityColumn.GetEntityColumn(this.RowType, dataColumn.ColumnName);
        // Columns the entity type does not describe are left unchanged and are never part of the
        // key.
        if (entityColumn == null) continue;
        // This only ever tightens a column to non-nullable or turns auto-increment on; it never
        // loosens either setting.
        if (!entityColumn.IsNullable) {
          dataColumn.AllowDBNull = false;
        }
        if (entityColumn.IsPrimaryKeyColumn)
          primaryKeyColumns.Add(dataColumn);
        if (entityColumn.IsAutoIncrementing) {
          dataColumn.AutoIncrement = true;
        }
      }
      // The key is rebuilt from matching columns only; when there are none it becomes empty.
      this.PrimaryKey = primaryKeyColumns.ToArray();

      // Do initialization of EntityColumns
      InitColumnProperties();
    }

    #region DataTable OnColumnChange Overrides

    /// <summary>
    /// Overridden version of the DataTable's OnColumnChanging event handler.  
    /// This version participates in the notification process to notify the persistence mananger 
    /// when changes occur.
    /// </summary>
    /// <param name="pArgs"></param>
    protected override void OnColumnChanging(DataColumnChangeEventArgs pArgs) {
      // While events are suppressed, or the table has no manager, even the base DataTable event is
      // not raised.
      if (this.SuppressChangeEvents || this.PersistenceManager==null)
        return;

      base.OnColumnChanging(pArgs);

      var entity = (Entity) pArgs.Row;
      // The null entity must never change, so any attempt to change it throws.
      if (entity.IsNullEntity) {
        // Shouldn't ever get here - the null entity in a table can't be modified.
        throw new FensaFenException(string.Format("Attempted to modify null entity of type {0}", entity.GetType().FullName));
      }
      if (entity.IsDetached) {
        return;
      }

      entity.OnColumnChanging(pArgs);

    }

    /// <summary>
    /// Overridden version of the DataTable's OnColumnChanged event handler.  
    /// This version participates in the notification process to notify the persistence manager 
    /// when changes occur.
    /// </summary>
    /// <param name="pArgs"></param>
    protected override void OnColumnChanged(DataColumnChangeEventArgs pArgs) {
      if (this.SuppressChangeEvents || this.PersistenceManager==null)
        return;

      base.OnColumnChanged(pArgs);

      var entity = (Entity) pArgs.Row;
      if (!entity.IsDetached) {
        // This flag is set before the detached check so that construction-time writes to detached
        // rows do not count. OnRowChanged reads it when deciding whether to raise PropertyChanged.
        entity.ChangeOccuredAfterConstruction = true;
      }
      if (entity.IsDetached) return;

      entity.OnColumnChanged(pArgs);
      // The column name is saved for OnRowChanged, which reports it for a Change action and then
      // clears it.
      this.mLastColumnChanged = pArgs.Column.ColumnName;
    }

    /// <summary>
    /// This is the first of the four DataTable change events, invoked before 
    /// any other changes can occur.
    /// </summary>
    /// <param name="pArgs"></param>
    protected override void OnRowChanging(DataRowChangeEventArgs pArgs) {
      if (this.SuppressChangeEvents || this.PersistenceManager==null)
        return;

      base.OnRowChanging(pArgs);

      // Before rows other than new rows change, their prior state is backed up so the checkpoint
      // can restore it. Added rows are recorded later, in OnRowChanged.
      if (this.PersistenceManager.IsCheckpointing && pArgs.Action != DataRowAction.Add) {
        this.PersistenceManager.CurrentCheckpoint.BackupEntity((Entity) pArgs.Row);
      }
    }

    /// <summary>
    /// Final stage of changed row processing.
    /// </summary>
    /// <param name="pArgs"></param>
    protected override void OnRowChanged(DataRowChangeEventArgs pArgs) {
      if (this.SuppressChangeEvents || this.PersistenceManager==null)
        return;

      base.OnRowChanged(pArgs);

      var entity = (Entity) pArgs.Row;
      if (pArgs.Action == DataRowAction.Add && this.PersistenceManager.IsCheckpointing) {
        this.PersistenceManager.CurrentCheckpoint.MarkAdded(entity);
      }
      if (mTrackChangesList != null) {
        mTrackChangesList.Add(entity);
      }

      // After a rollback the entity is marked as detached, so the following event still raises
      // PropertyChanged even though no column changed after construction.
      if (entity.WasDetached && !entity.IsDetached) {
        entity.WasDetached = false;
      }
      if (pArgs.Action == DataRowAction.Rollback) {
        entity.WasDetached = true;
      }
      // A Change action reports the one column that changed; every other action reports a change
      // to the whole entity.
      if (entity.ChangeOccuredAfterConstruction || entity.WasDetached) {
        if (pArgs.Action == DataRowAction.Change) {
          entity.OnPropertyChanged(new PropertyChangedEventArgs(mLastColumnChanged));
          mLastColumnChanged = null;
        } else {
          entity.OnPropertyChanged(Entity.SelfPropertyChangedEventArgs);
        }
      }
    }

    /// <summary>
    /// Begins processing the deletion of a row.
    /// </summary>
    /// <param name="pArgs"></param>
    protected override void OnRowDeleting(DataRowChangeEventArgs pArgs) {
      if (this.SuppressChangeEvents || this.PersistenceManager==null)
        return;

      base.OnRowDeleting(pArgs);

      // Track deletes (for saves)
      this.PersistenceManager.MarkTempIdAsMapped((object) pArgs.Row as Entity, true);

      // Track original values when checkpointing
      if (this.PersistenceManager.IsCheckpointing) {
        this.PersistenceManager.CurrentCheckpoint.BackupEntity((object) pArgs.Row as Entity);
      }
    }

    /// <summary>
    /// Finalizes processing the deletion of a row.
    /// </summary>
    /// <param name="pArgs"></param>
    protected override void OnRowDeleted(DataRowChangeEventArgs pArgs) {
      if (this.SuppressChangeEvents || this.PersistenceManager==null)
        return;

      base.OnRowDeleted(pArgs);

      var entity = (Entity) pArgs.Row;
      // After deletion the entity counts as detached for later change notifications, and a change
      // is forced on all of its properties.
      entity.WasDetached = true;
      entity.ForcePropertyChanged(null);
    }

    #endregion

    /// <summary>
    /// Adds a column mapping for each column of this table that is not yet mapped,
    /// using the column's own name as the source column name.
    /// </summary>
    public void UpdateTableMappingForMissingColumns() {
      DataColumnMappingCollection columnMappings = this.TableMapping.ColumnMappings;
      foreach (DataColumn column in Columns) {
        // Unmapped columns are mapped to a source column of the same name; existing mappings are
        // kept.
        if (columnMappings.IndexOfDataSetColumn(column.ColumnName) == -1) {
          columnMappings.Add(column.ColumnName, column.ColumnName);
        }
      }
    }

    private static bool ColumnMappingsInclude(DataColumnMappingCollection pMappings, DataColumn pColumn) {
      foreach (DataColumnMapping mapping in pMappings) {
        if (mapping.DataSetColumn == pColumn.ColumnName) {
          return true;
        }
      }
      return false;
    }

    internal void AddToTrackChangesList(DataRow pRow) {
      if (mTrackChangesList != null) {
        // Rows are recorded only between BeginTrackChanges and EndTrackChanges; at any other time
        // the call does nothing.
        mTrackChangesList.Add((Entity) pRow);
      }
    }
  }
}
