using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.Serialization;
using Garvinex.Server.SessionManagement;
using FensaFen.Util;
using FensaFen.Verification;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace FensaFen.Persistence {
  /// <summary>
  /// The base class for the three classes that implement cached application entities.
  /// </summary>
  /// <remarks>
  /// Entity is a direct subclass of the ADO.NET <see cref="System.Data.DataRow" /> and implements the JIT client with an
  /// object that encapsulates a specific business concept. A User entity, for example, might have an instance
  /// of a <see cref="System.Collections.Hashtable" /> for permissions, two instances of <see cref="Int64" /> for a put and a call right, and
  /// four instances of <see cref="String" /> for the user's name, employee number, e-mail address, and manager's name.
  /// The <b>Entity</b> class is abstract and can only be subclassed.
  /// </remarks>
  [Serializable]
  public abstract class Entity : DataRow,
    IComparable, INotifyPropertyChanged, IXmlSerializable, IDataErrorInfo {

    #region Constants and Variables

    /// <summary>
    /// <see cref="PropertyChangedEventArgs"/> used to signal a change of the entity itself.
    /// </summary>
    public static readonly PropertyChangedEventArgs SelfPropertyChangedEventArgs = new PropertyChangedEventArgs("__Self");

    private PrimaryKey mPrimaryKey;
    [NonSerialized()]
    private PersistenceManager mPm;
    private bool mIsNullEntity;
    private int mEncryptedSecurityHash;
    private Dictionary<string, object> mRelatedItemsMap;
    private bool mDeserializationComplete;
    private bool mWasDetached;
    private bool mChangeOccuredAfterConstruction;

    #endregion

    #region Public properties

    /// <summary>
    /// Returns the CompanyId that this entity is marked with.
    /// </summary>
    /// <remarks>This member is only meaningful for databases that have column-based security.</remarks>
    public Guid SubscriberCompanyId { get; set; }

    /// <summary>
    /// Obsolete
    /// </summary>
    [Obsolete("Use 'Table' property instead - Will be removed after 1/1/2007")]
    [BindingBrowsable(false)]
    public DataTable TypedTable {
      get { return Table; }
    }

    /// <summary>
    /// Returns the <see cref="VerifierEngine">VerifierEngine</see> for the <see cref="PersistenceManager">PersistenceManager</see> that owns this instance.
    /// </summary>
    [BindingBrowsable(false)]
    public VerifierEngine VerifierEngine {
      // Needs a PersistenceManager, as NullEntity does; without one this throws
      // NullReferenceException.
      get { return PersistenceManager.VerifierEngine; }
    }

    /// <summary>
    /// Indicates the entity is in the process of being deserialized.
    /// </summary>
    [BindingBrowsable(false)]
    public bool IsDeserializing {
      get { return !mDeserializationComplete; }
    }

    /// <summary>
    /// Indicates that the row has no relationship to an underlying DataTable.
    /// </summary>
    [BindingBrowsable(false)]
    public bool IsDetached {
      get { return RowState == DataRowState.Detached; }
    }

    /// <summary>
    /// Indicates that the entity has ever been parented.
    /// </summary>
    internal bool WasDetached {
      get { return mWasDetached; }
      set { mWasDetached = value; }
    }

    /// <summary>
    /// Indicates that the entity is still being populated.
    /// </summary>
    internal bool IsUnderConstruction {
      // True only for a row that is detached and has never been in a table. OnPropertyChanged
      // raises nothing while this holds.
      get { return IsDetached && !WasDetached; }
    }

    /// <summary>
    /// This property is used to determine whether an entity instance, which has a non-existant DataRowState,
    /// was affected by any edit-type operations.  Was added to support Add/Cancel when the addNew happens under
    /// in progress
    /// </summary>
    internal bool ChangeOccuredAfterConstruction {
      get { return mChangeOccuredAfterConstruction; }
      set {
        mChangeOccuredAfterConstruction = value;
        // Any assignment clears the cached key, so the next PrimaryKey read rebuilds it from the
        // row's current column values.
        mPrimaryKey = null;
      }
    }

    /// <summary>
    /// Returns an EntityPrimaryKey object for the entity.
    /// </summary>
    [BindingBrowsable(false)]
    public PrimaryKey PrimaryKey {
      get {
        // The key is built on first read and cached. Within this class only the
        // ChangeOccuredAfterConstruction setter clears it, so later edits to key columns are not
        // picked up until then.
        if (mPrimaryKey == null) {
          DataColumn[] dcList = Table.PrimaryKey;
          object[] results = new object[dcList.Length];
          for (int i = 0; i < dcList.Length; i++) {
            // A deleted DataRow has no Current version; reading one throws
            // DeletedRowInaccessibleException, so deleted rows take their key from the Original
            // version.
            if (this.RowState == DataRowState.Deleted) {
              results[i] = this[dcList[i], DataRowVersion.Original];
            } else {
              results[i] = this[dcList[i]];
            }
          }
          mPrimaryKey = new PrimaryKey(GetType(), results);
        }
        return mPrimaryKey;
      }
    }

    /// <summary>
    /// Returns true if this entity has a modified primary key.
    /// </summary>
    [BindingBrowsable(false)]
    public bool PrimaryKeyHasChanged {
      get {
        // Only a Modified row is compared. Added, Unchanged, Deleted and Detached rows always
        // report false.
        if (RowState != DataRowState.Modified) {
          return false;
        }
        else {
          DataColumn[] dcList = Table.PrimaryKey;
          for (int i = 0; i < dcList.Length; i++) {
            object currVal = this[dcList[i], DataRowVersion.Original];
            object newVal = this[dcList[i]];
            // An original value of null ends the check at once with false, even if a later key
            // column differs. DBNull is an object, so it does not take this path.
            if (currVal == null) {
              return false;
            }
            if (!currVal.Equals(newVal)) {
              return true;
            }
          }
          return false;
        }
      }
    }

    /// <summary>
    /// Returns the <see cref="PersistenceManager">PersistenceManager</see> for this entity.
    /// </summary>
    [BindingBrowsable(false)]
    public PersistenceManager PersistenceManager {
      get {
        // Quick return if we have cached em.
        if (mPm != null) return mPm;
        //ByDesign
        if (Table == null) return null;
        //ByDesign
        if (Table.DataSet == null) return null;
        // Get em and cache it
        mPm = (PersistenceManager)Table.DataSet.ExtendedProperties["PersistenceManager"];
        return mPm;
      }
    }

    /// <summary>
    /// Returns true if this entity was returned by the <see cref="NullEntity">NullEntity</see> property of an <see cref="Entity">Entity</see> instance.
    /// </summary>
    [BindingBrowsable(false)]
    public bool IsNullEntity {
      get {
        return mIsNullEntity;
      }
    }

    /// <summary>
    /// Returns a null-instance of the same type as this instance.
    /// </summary>
    /// <returns>The null-instance.</returns>
    /// <remarks>
    /// This method provides a way to get the null-instance of an Entity without actually needing
    /// a specific type at coding time.  This is helpful for generic code.
    /// Returns the fixed null-instance of a specific 
    /// Entity subclass.  Regardless of how many times this property is,
    /// it always return the same instance.  Useful for avoiding testing for null
    /// references.  
    /// </remarks>
    [BindingBrowsable(false)]
    public Entity NullEntity {
      get {
        // Needs a PersistenceManager. A row with no table or DataSet gets null here and the call
        // throws NullReferenceException.
        return PersistenceManager.GetNullEntity(GetType());
      }
    }

    /// <summary>
    /// Indicates whether this entity can be saved.
    /// </summary>
    [BindingBrowsable(false)]
    public virtual bool SaveSecurityEnabled {
      get { return false; }
    }

    /// <summary>
    /// Indicates whether this entity can be read.
    /// </summary>
    [BindingBrowsable(false)]
    public virtual bool QuerySecurityEnabled {
      get { return false; }
    }

    /// <summary>
    /// Return the description( <see cref="DataRow.RowError"/> ) of the 
    /// entity.
    /// </summary>
    [BindingBrowsable(false)]
    public new string RowError {
      get { return base.RowError; }
      set { base.RowError = value; }
    }

    /// <summary>
    /// Returns true if the entity has errors.
    /// </summary>
    [BindingBrowsable(false)]
    public new bool HasErrors {
      get { return base.HasErrors; }
    }

    /// <summary>
    /// Return <see cref="DataRowState"/> of the entity.
    /// </summary>
    [BindingBrowsable(false)]
    public new DataRowState RowState {
      get { return base.RowState; }
    }

    /// <summary>
    /// <see cref="IDataErrorInfo.Error"/>
    /// </summary>
    string IDataErrorInfo.Error {
      get { return GetDataErrorInfo(); }
    }

    /// <summary>
    /// <see cref="IDataErrorInfo.this(string)"/>
    /// </summary>
    string IDataErrorInfo.this[string columnName] {
      get { return GetDataErrorInfo(columnName); }
    }

    /// <summary>
    /// Specifies a hash method to use to ensure the integrity of security
    /// check data.
    /// </summary>
    protected internal virtual int GetSecurityHashCode {
      // The base value is 0. Subclasses supply the real hash.
      get  {  return 0;  }
    }

    /// <summary>
    /// Subclasses will use this value to securely store a security
    /// hashcode
    /// </summary>
    protected internal int EncryptedSecurityHashCode {
      get { return mEncryptedSecurityHash; }
      set { mEncryptedSecurityHash = value; }
    }
    #endregion

    #region Events

    /// <summary>
    /// Occurs when the specified <see cref="DataColumn" /> of the <see cref="DataRow" /> is changing.
    /// </summary>
    public event DataColumnChangeEventHandler ColumnChanging;

    /// <summary>
    /// Occurs after the specified <see cref="DataColumn" /> of the <see cref="DataRow" /> has changed.
    /// </summary>
    public event DataColumnChangeEventHandler ColumnChanged;

    /// <summary>
    /// Occurs after a value has changed for the specified property.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region Construction and Deserialization

    /// <summary>
    /// Initializes a new instance of an <see cref="Entity"/>.
    /// </summary>
    /// <param name="pRowBuilder">
    /// <see cref="DataRowBuilder"/> for the <see cref="Entity">entity</see>.
    /// </param>
    protected Entity(DataRowBuilder pRowBuilder) : base(pRowBuilder) {
      // A normally constructed entity is never considered to be deserializing.
      mDeserializationComplete = true;
    }

    /// <summary>
    /// Obsolete.
    /// </summary>
    /// <param name="pEntityType"></param>
    /// <returns></returns>
    [Obsolete("Use EntityTypeInfo.GetDataSourceKeyName - will be removed after 1/1/2007")]
    public static string GetDataSourceKeyName(Type pEntityType) {
      return EntityTypeInfo.GetDataSourceKeyName(pEntityType);
    }

    #endregion

    #region Public methods of Entity

    /// <summary>
    /// Marks the <see cref="Entity" /> to be deleted.
    /// </summary>
    /// <remarks>
    /// When this method is called the row is not automatically
    /// removed from the <see cref="System.Data.DataRowCollection" />.  
    /// The Delete method marks the row for deletion, which can then be removed
    /// by calling the <see cref="System.Data.DataRowCollection.Remove(DataRow)" />. 
    /// For rows in an added state, the row is automatically removed from the collection.
    /// </remarks>
    public new virtual void Delete() {
      base.Delete();
    }

    /// <summary>
    /// Compares the current instance with another object of the same type.
    /// </summary>
    /// <param name="pObject">An object to compare with this instance.</param>
    /// <returns>
    /// A 32-bit signed integer that indicates the relative order of the comparands.
    /// The return value has the following meanings: 
    /// 
    /// Less than zero - this instance precedes obj in the sort order.
    /// 
    /// Zero - This instance occurs in the same position in the sort order as obj.
    /// 
    /// Greater than zero - This instance follows obj in the sort order.
    /// </returns>
    public virtual int CompareTo(object pObject) {
      // A null or non-Entity argument always compares as -1, so this instance sorts before it.
      // Entities are ordered by primary key.
      Entity entity = pObject as Entity;
      if (entity == null) {
        return -1;
      }
      else {
        return PrimaryKey.CompareTo(entity.PrimaryKey);
      }
    }

    /// <summary>
    /// Validates the entity by applying a collection of EntityValidator rules.
    /// </summary>
    /// <returns>EntityValidationResult.</returns>
    [Obsolete("Use Validate(null) instead - Will be removed after 9/1/2007 - ValidationResult is deprecated in order to minimize confusion with a class by the same name in .NET 3.0 WPF")]
    public virtual ValidationResult Validate () {
      return ValidationResult.Ok;
    }

    /// <summary>
    /// Validates the entity by applying the validator rules defined in metadata.
    /// </summary>
    /// <returns>EntityValidationInfo.</returns>
    /// <remarks>The canned implementation from this base class will always return Ok. Derived 
    /// entity classes may implement this method to provide expanded entity level validation.
    /// </remarks>
    public virtual EntityValidationInfo Validate (EntityValidationContext pContext) {
      return EntityValidationInfo.Valid;
    }

    /// <summary>
    /// Fires the PropertyChanged event for the Entity and all related property
    /// </summary>
    /// <param name="pArgs">Indicates what property changed. Null to indicate that all properties should be refreshed.</param>
    public virtual void ForcePropertyChanged (PropertyChangedEventArgs pArgs) {

      // Without a PersistenceManager no event is raised. A null argument stands for the whole
      // entity and is sent as "__Self".
      if (PersistenceManager != null) {

        // Fire off propertychanged.
        if (pArgs == null) pArgs = SelfPropertyChangedEventArgs;
        OnPropertyChanged(pArgs);
      }
    }

    /// <summary>
    /// Return an <see cref="EntityQuery"/> that will identify this entity
    /// in a subsequent query.
    /// </summary>
    /// <returns>EntityQuery that will return this entity.</returns>
    public virtual EntityQuery GetQuery() {
      EntityQuery q = new EntityQuery(GetType());
      // Deleted rows use their Original key values, since they have no Current version to read.
      foreach (DataColumn pkColumn in Table.PrimaryKey) {
        q.AddClause(pkColumn.ColumnName, EntityQueryOp.EQ,
          (RowState != DataRowState.Deleted ?
          this[pkColumn] :
          this[pkColumn, DataRowVersion.Original]));
      }
      return q;
    }

    /// <summary>
    /// Returns an object array representing the entity's current values for the specified columns.
    /// </summary>
    /// <param name="pEntityColumns">Array of EntityColumns.</param>
    /// <returns>Object array holding the current values for the specified columns.</returns>
    public object[] GetColumnValues(EntityColumn[] pEntityColumns) {
      // Return results.
      var retval = new object[pEntityColumns.Length];
      for (int i = 0; i < pEntityColumns.Length; i ++) {
        retval[i] = GetColumnValue(pEntityColumns[i].ColumnName);
      }
      return retval;
    }

    /// <summary>
    /// Returns an object array representing the entity's current values for the specified columns.
    /// </summary>
    /// <param name="pColumns">Array of Columns.</param>
    /// <returns>Object array holding the current values for the specified columns.</returns>
    public object[] GetColumnValues(DataColumn[] pColumns) {
      // Return results.
      var retval = new object[pColumns.Length];
      for (int i = 0; i < pColumns.Length; i ++) {
        retval[i] = GetColumnValue(pColumns[i]);
      }
      return retval;
    }

    /// <summary>
    /// Returns an object array representing the entity's current values for the specified columns.
    /// </summary>
    /// <param name="pColumnNames">columns for which to get  the corresponding values.</param>
    /// <returns>Object array holding the current values for the specified columns.</returns>
    public object[] GetColumnValues (string[] pColumnNames) {
      // Return results.
      var retval = new object[pColumnNames.Length];
      for (int i = 0; i < pColumnNames.Length; i++) {
        retval[i] = GetColumnValue(pColumnNames[i]);
      }
      return retval;
    }

    /// <summary>
    /// Returns the current value for the column. 
    /// </summary>
    /// <param name="pColumn">DataColumn</param>
    /// <returns>Current value for the column.</returns>
    public virtual object GetColumnValue(DataColumn pColumn) {
      // A row that was once in a table and is now detached has no values to read. It yields the
      // column type's default instead, e.g. 0 for an Int32 column, null for a string column.
      if (RowState == DataRowState.Detached && WasDetached) {
        if (pColumn.DataType.IsValueType) {
          return Activator.CreateInstance(pColumn.DataType);
        }
        return null;
      }

      object val = RowState != DataRowState.Deleted ?
        this[pColumn] :
        this[pColumn, DataRowVersion.Original];
      //ByDesign
      if (val == DBNull.Value) {
        return null;
      }
      return val;
    }

    /// <summary>
    /// Returns the current value for the column as the specified type. 
    /// </summary>
    /// <param name="pColumn">DataColumn</param>
    /// <param name="pOutputType">Type that the value should be converted to.</param>
    /// <param name="pAllowNull">Indicates if value can be null.</param>
    /// <returns>Transformed current value for the column.</returns>
    public virtual object GetColumnValue(DataColumn pColumn, Type pOutputType, bool pAllowNull) {
      var val = GetColumnValue(pColumn);
      // When the types already match, the raw value is returned without transformation, so a
      // DBNull column gives null even if pAllowNull is false.
      if (pColumn.DataType == pOutputType) return val;
      return TypeTransformManager.Instance.Transform(val, pOutputType, pAllowNull, false, pColumn);
    }

    /// <summary>
    /// Returns the current value for the column.
    /// </summary>
    /// <param name="pColumnName">column for which to get the corresponding value.</param>
    /// <returns>Current value for the column.</returns>
    public virtual object GetColumnValue(string pColumnName) {
      if (RowState == DataRowState.Detached && WasDetached) {
        // If there is no Table, or no column by that name, the type is null and the result is
        // null.
        var type = Table?.Columns[pColumnName]?.DataType;
        if (type != null && type.IsValueType) {
          return Activator.CreateInstance(type);
        }
        return null;
      }
      var val = RowState != DataRowState.Deleted ?
        this[pColumnName] :
        this[pColumnName, DataRowVersion.Original];
      //ByDesign
      if (val == DBNull.Value) {
        return null;
      }
      return val;
    }

    /// <summary>
    /// Returns the type casted value of the DataColumn.
    /// </summary>
    /// <typeparam name="T">Type to cast the value to.</typeparam>
    /// <param name="pColumn">DataColumn</param>
    /// <returns>Current value for the column.</returns>
    /// <remarks>Does not handle explicit Nullable conversions.  Use GetColumnValueNullable for these cases.</remarks>
    public virtual T GetColumnValue<T>(DataColumn pColumn) {
      // Unlike the non-generic overloads, there is no detached check here. The cast unboxes, so T
      // must match the stored type exactly: an Int32 column read as long throws
      // InvalidCastException.
      object val = RowState != DataRowState.Deleted ?
        this[pColumn] :
        this[pColumn, DataRowVersion.Original];
      if (val == DBNull.Value) {
        return default(T);
      }
      return (T)val;
    }

    /// <summary>
    /// Returns the type cast value of the DataColumn as a typed Nullable object.
    /// </summary>
    /// <typeparam name="T">Type to cast the value to.</typeparam>
    /// <param name="pColumn">DataColumn</param>
    /// <returns>Columns value as cast type Nullable object.</returns>
    public virtual Nullable<T> GetColumnValueNullable<T> (DataColumn pColumn) where T : struct {
      // Get object.
      object val = RowState != DataRowState.Deleted ?
        this[pColumn] :
        this[pColumn, DataRowVersion.Original];

      // Handle DBNull.
      if (val == DBNull.Value) return null;

      // Cast object to typed nullable return value.
      return new Nullable<T>((T)val);
    }

    /// <summary>
    /// Performs a <see cref="DataRow"/> SetColumnValue operation to the DataColumn specified.
    /// </summary>
    /// <param name="pSetColumn">DataColumn to SetColumnValue.</param>
    /// <param name="pValueEntity">Entity that holds the value to set.</param>
    /// <param name="pValueColumn">DataColumn holding the value to use for the set.</param>
    public virtual void SetColumnValue(DataColumn pSetColumn, Entity pValueEntity, DataColumn pValueColumn) {
      object newValue = pValueEntity[pValueColumn];
      //ByDesign - equals method already handles DBNull checks
      if (!this[pSetColumn].Equals(newValue)) {
        if (newValue == DBNull.Value || newValue == null) {
          SetNull(pSetColumn);
          return;
        }

        // If the value comes from a null entity and the column accepts null,
        // set the column to null.
        if ((pValueEntity.IsNullEntity && pSetColumn.AllowDBNull)) {
          SetNull(pSetColumn);
          return;
        }
        this[pSetColumn] = newValue;
      }
    }

    /// <summary>
    /// Performs a <see cref="DataRow"/> SetColumnValue operation to the DataColumn specified.
    /// </summary>
    /// <param name="pSetColumn">DataColumn to SetColumnValue.</param>
    /// <param name="pValue">Value to use for setting the column.</param>
    public virtual void SetColumnValue(DataColumn pSetColumn, object pValue) {
      var orig = this[pSetColumn];
      if (orig == null) {
        if (pValue == null) return;
      }
      else {
        // This avoids an unnecessary set and the addition of an unmodified object changes to the
        // persistent manager.
        if (orig.Equals(pValue)) {
          return;
        }
      }

      if (pValue != null) {        
        this[pSetColumn] = pValue;
      }
      else {
        if (orig != DBNull.Value) {
          SetNull(pSetColumn);
        }
      }
    }

    /// <summary>
    /// Performs a <see cref="DataRow"/> SetColumnValue operation setting the DataColumn specified to the transformed value from the original value.
    /// </summary>
    /// <param name="pSetColumn">DataColumn to SetColumnValue.</param>
    /// <param name="pValue">Value to use for setting the column.</param>
    public void SetColumnValueTransformed(DataColumn pSetColumn, object pValue) {
      // The value is first converted to the column's DataType, honouring AllowDBNull, and then
      // goes through the same skip-if-equal logic as SetColumnValue.
      var val = TypeTransformManager.Instance.Transform(pValue, pSetColumn.DataType, pSetColumn.AllowDBNull, true, pSetColumn);
      this.SetColumnValue(pSetColumn, val);
    }

    /// <summary>
    /// Returns the display name of the specified column.
    /// </summary>
    /// <param name="pColumn">EntityColumn</param>
    /// <returns>The name of the colum if the display name can't be determined.</returns>
    public string GetDisplayName(EntityColumn pColumn) {
      return GetDisplayName(pColumn.ColumnName);
    }

    /// <summary>
    /// <see cref="Entity.GetDisplayName(EntityColumn)"/>
    /// </summary>
    public string GetDisplayName(DataColumn pColumn) {
      return GetDisplayName(pColumn.ColumnName);
    }

    /// <summary>
    /// Returns the display name of the specified column.
    /// </summary>
    /// <param name="pColumnName">Name of the column.</param>
    /// <returns>The name of the colum if the display name can't be determined.</returns>
    public string GetDisplayName(string pColumnName) {
      return pColumnName;
    }

    /// <summary>
    /// Reject changes made to the entity.
    /// </summary>
    /// <remarks>
    /// Rejects the changes, removing added entities from the collection, restoring deleted entities and restoring modified entities.
    /// </remarks>
    public virtual void Undo() {
      // UndoMappedTempId runs first because it switches on RowState, and both RemoveFromManager
      // and RejectChanges change that state. Added rows have their temporary id marked as mapped,
      // detached rows have it marked as unmapped, and other states leave it alone.
      UndoMappedTempId(RowState);

      // Add back the rows needed
      if (this.RowState == DataRowState.Added) {
        // Remove it from the manager.
        RemoveFromManager();
      }
      else {
        // ADO.NET 1.1 guaranteed to refetch entities when rolling
        // back entities deleted or modified during two stage transaction.
        this.RejectChanges();
      }
    }

    /// <summary>
    /// Adds the current <see cref="Entity">Entity</see> instance to the PersistenceManager.
    /// </summary>
    public virtual void AddToManager() {
      // The identity check runs before the row joins the table. Rows.Add throws ArgumentException
      // if the row already belongs to a table, and ConstraintException if its key duplicates an
      // existing row.
      PersistenceManager.CheckForPkIdentityColumn(this);
      Table.Rows.Add(this);
    }

    /// <summary>
    /// Removes the current <see cref="Entity">Entity</see> instance from the PersistenceManager.
    /// </summary>
    public virtual void RemoveFromManager() {
      PersistenceManager.RemoveEntity(this);
    }

    /// <summary>
    /// Check that the user has permission to save the entity.
    /// </summary>
    /// <param name="pGarvinexSession">Garvinex <see cref="Session"/> object.</param>
    /// <exception cref="PersistenceSecurityException">Thrown when the save attempt fails the security check</exception>
    /// <remarks>
    /// The base implementation performs no check; derived entities may throw a PersistenceSecurityException if the user
    /// does not have permission to save the entity.
    /// </remarks>
    public virtual void SaveSecurityCheck(Session pGarvinexSession) { }

    /// <summary>
    /// Check that the user has permission to access the entities as indicated by the specified <see cref="QuerySecurityCheck"/>.
    /// </summary>
    /// <param name="pGarvinexSession">Garvinex <see cref="Session"/> object.</param>
    /// <param name="pEntityQuery">EntityQuery that is currently being invoked.</param>
    /// <exception cref="PersistenceSecurityException">Thrown when the query fails the security check</exception>
    /// <remarks>
    /// The base implementation performs no check; derived entities may throw a <see cref="PersistenceSecurityException"/> if the user
    /// does not have permission to query the entity.
    /// </remarks>
    public virtual void QuerySecurityCheck(Session pGarvinexSession, IEntityQuery pEntityQuery) { }

    /// <summary>
    /// Gets the child entities for the specified relation.
    /// </summary>
    /// <param name="pEntityRelation">EntityRelation from the database to current depth for the child entities.</param>
    /// <param name="pStrategy">Strategy for getting entities.</param>
    public virtual ReadOnlyEntityList<T> GetManagedChildren<T> (EntityRelation pEntityRelation, QueryStrategy pStrategy) where T : Entity {

      // Child lists are cached per relation under the relation name plus "_child". A later call
      // for the same relation must use the same T, or the cast in GetRelatedList throws
      // InvalidCastException.
      string key = pEntityRelation.RelationName + "_child";
      var results = GetRelatedList<T>(key);
      if (results != null) {

        // If fetch strategy is for DS, set to resfresh...assuming here
        // the fetch has been executed since we don't null the orginal results.
        if (pStrategy.FetchStrategy == FetchStrategy.DataSourceOnly ||
          pStrategy.FetchStrategy == FetchStrategy.DataSourceThenCache) {
          results.NeedsRefreshing = true;
        }

        // Force refetch if needed and connected.
        if (results.NeedsRefreshing && PersistenceManager.IsConnected) {
          // Will cause results to be cached right away.
          PersistenceManager.GetChildren<T>(this, pEntityRelation, pStrategy, false);
          results.NeedsRefreshing = false;
        }
      }
      else {
        // Fetch the list of entities using the supplied pStrategy.
        EntityList<T> list = PersistenceManager.GetChildren<T>(this, pEntityRelation, pStrategy, true);
        list.ShouldRemoveDeletedEntities = true;

        // Create a ReadOnlyEntityCollection to encolse the list.
        results = new ReadOnlyEntityList<T>(list);

        // If not connected, need to refetch next time around until connected again.
        if (!PersistenceManager.IsConnected) {
          // A list fetched while disconnected is flagged stale so that it is refetched after the
          // connection returns.
          results.NeedsRefreshing = true;
        }

        // Cache here on DataRow with tag.
        SetRelatedList(key, results);

        // If in checkpointing mode, flag list for proper handling.
        if (PersistenceManager.IsCheckpointing) {
          // While checkpointing, the new list is registered with the current checkpoint.
          PersistenceManager.CurrentCheckpoint.MarkRefresh(results);
        }
      }

      // Return the list of gathered entities.
      return results;
    }

    /// <summary>
    /// Gets the child entities for the specified relation.
    /// </summary>
    /// <param name="pEntityRelation">EntityRelation from the database to current depth for the child entities.</param>
    public virtual ReadOnlyEntityList<T> GetManagedChildren<T> (EntityRelation pEntityRelation) where T : Entity {
      return GetManagedChildren<T>(pEntityRelation, PersistenceManager.DefaultQueryStrategy);
    }

    /// <summary>
    /// Returns the parent entity.
    /// </summary>
    /// <param name="pRelation">EntityRelation.</param>
    /// <param name="pStrategy">Strategy for loading the managed graph.</param>
    /// <returns>Entity.</returns>
    public virtual T GetParent<T>(EntityRelation pRelation, QueryStrategy pStrategy) where T : Entity {
      // Get parent entity in the database.
      return PersistenceManager.GetParent<T>(this, pRelation, pStrategy);
    }

    /// <summary>
    /// Returns the child entity.
    /// </summary>
    /// <param name="pEntityRelation">EntityRelation.</param>
    /// <param name="pQueryStrategy">Strategy for loading the managed graph.</param>
    /// <returns>Entity.</returns>
    public virtual T GetChild<T>(EntityRelation pEntityRelation, QueryStrategy pQueryStrategy) where T : Entity {
      // Get child entity in the database.
      return PersistenceManager.GetChild<T>(this, pEntityRelation, pQueryStrategy);
    }

    /// <summary>
    /// Returns an array of child entities for the specified relation.
    /// </summary>
    /// <param name="pEntityRelation">EntityRelation from the database to current depth for the child entities.</param>
    /// <param name="pQueryStrategy">QueryStrategy describing the query to perform for the child entities.</param>
    /// <returns>Entity array of the matching related entities.</returns>
    public virtual T[] GetChildren<T> (EntityRelation pEntityRelation, QueryStrategy pQueryStrategy) where T : Entity {
      // Passing false means this array is built from a fresh fetch and is not stored in the
      // related-list cache.
      return PersistenceManager.GetChildren<T>(this, pEntityRelation, pQueryStrategy, false).ToArray();
    }

    /// <summary>
    /// Indicates whether this entity is the child of parent entity based on values of the entity relation.
    /// </summary>
    /// <param name="pParentEntity">Entity holding the values for the parent entity.</param>
    /// <param name="pEntityRelation">EntityRelation holding the parent and child columns for the relation.</param>
    /// <returns>True if the entity is the child of the parent entity using the specified relation.</returns>
    public bool IsChildOf(Entity pParentEntity, EntityRelation pEntityRelation) {
      if (pParentEntity == null) throw new ArgumentNullException("pParentEntity");
      if (pEntityRelation == null) throw new ArgumentNullException("pEntityRelation");

      // Exit based on row state.
      if (this.RowState == DataRowState.Deleted || this.RowState == DataRowState.Detached) {
        return false;
      }

      // Check entity values.
      object[] parentVals = pParentEntity.GetColumnValues(pEntityRelation.ChildColumns);
      object[] childVals = GetColumnValues(pEntityRelation.ParentColumns);

      return CollectionFns.Equals(parentVals, childVals);
    }

    /// <summary>
    /// Indicates whether this entity is the parent of child entity based on values of the entity relation.
    /// </summary>
    /// <param name="pChildEntity">Entity holding the values for the child entity.</param>
    /// <param name="pEntityRelation">EntityRelation holding the parent and child columns for the relation.</param>
    /// <returns>True if the entity is the parent of the child entity using the specified relation.</returns>
    public bool IsParentOf(Entity pChildEntity, EntityRelation pEntityRelation) {
      // Check entity values.
      object[] parentVals = pChildEntity.GetColumnValues(pEntityRelation.ParentColumns);
      object[] childVals = GetColumnValues(pEntityRelation.ChildColumns);
      return CollectionFns.Equals(parentVals, childVals);
    }
    #endregion

    #region Xml and Serialization Methods

    protected static XmlQualifiedName GetSchema (XmlSchemaSet pSchemaSet, Type pType) {
      return EntitySerializationHelper.GetSchema(pSchemaSet, pType);
    }

    /// <summary>
    /// Method for generating a schema for the entity and all related type definitions.
    /// </summary>
    /// <returns>XmlSchema of the entity.</returns>
    /// <remarks>Do not call this method directly.  It is used by the Xml and Serialzation system.</remarks>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public virtual XmlSchema GetSchema () {
      return EntitySerializationHelper.GetSchema(this);
    }

    /// <summary>
    /// Method defining the XmlReader for reading an entity and and all child 
    /// entities.
    /// </summary>
    /// <param name="pReader">XmlReader holding to the Entity data.</param>
    /// <remarks>Do not call this method directly.  It is used by the Xml and Serialzation system.</remarks>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public virtual void ReadXml(XmlReader pReader) {
      EntitySerializationHelper.ReadXml(pReader, this);
    }

    /// <summary>
    /// Method defining the XmlWriter for writing an entity and all child 
    /// entities.
    /// </summary>
    /// <param name="pWriter">XmlWriter holding to the Entity data.</param>
    /// <remarks>Do not call this method directly.  It is used by the Xml and Serialzation system.</remarks>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public virtual void WriteXml(XmlWriter pWriter) {
      EntitySerializationHelper.WriteXml(pWriter, this);
    }
    #endregion

    #region  Overridables & Events

    /// <summary>
    /// Returns the DataRow's error information.
    /// </summary>
    /// <returns>Error information concatenated to a string.</returns>
    protected virtual string GetDataErrorInfo () {
      return this.RowError;
    }

    /// <summary>
    /// Returns the DataRow's column error information.
    /// </summary>
    /// <param name="pPropertyName">Name of the column to return the error information for.</param>
    /// <returns>Error information concatenated to a string.</returns>
    protected virtual string GetDataErrorInfo (string pPropertyName) {
      try {
        // Quick return for expected none existant.
        if (!Table.Columns.Contains(pPropertyName)) {
          return "";
        }
        return GetColumnError(pPropertyName);
      }
      catch (Exception) {
        // Quick return empty for now.
        return "";
      }
    }

    /// <summary>
    /// called before a property is set to validate it.
    /// </summary>
    /// <param name="pPropertyName">corresponds to the property name being set in the derived object.</param>
    /// <param name="pProposedValue">corresponds to the value the property is being set to in the derived object.</param>
    protected virtual bool BeforeSetValue (string pPropertyName, object pProposedValue) {
      // A failed rule throws VerifierResultException carrying the results. This method returns
      // true otherwise and never returns false.
      VerifierResultCollection results = VerifierEngine.Execute(this, pPropertyName, pProposedValue);
      if (!results.AreOk) {
        throw new VerifierResultException(results);
      }
      return true;
    }

    /// <summary>
    /// Called after a property on the object is set. 
    /// </summary>
    /// <param name="pPropertyName">corresponds to the property name that was set in the derived object.</param>
    protected virtual void AfterSetValue (string pPropertyName) {
      // Rules run after the value is stored. A failure throws, but the new value stays in the row.
      VerifierResultCollection results = VerifierEngine.Execute(this, pPropertyName);
      if (!results.AreOk) {
        throw new VerifierResultException(results);
      }
    }

    /// <summary>
    /// Called by concrete property getters to allow for interceptors.
    /// </summary>
    /// <param name="pGetter">PropertyGetterCore&lt;T&gt;.</param>
    /// <param name="result">An intercepted value.</param>
    /// <returns>true if result 
    /// holds an intercepted value to return, false otherwise.</returns>
    protected virtual bool GetInterceptor<T> (string pPropertyName, PropertyGetterCore<T> pGetter, out T result) {
      // The base implementation never intercepts; returning false tells the getter to read the
      // column itself.
      result = default(T);
      return false;
    }

    /// <summary>
    /// Called by concrete property setters to allow for interceptors.
    /// </summary>
    /// <param name="pValue">The value to set.</param>
    /// <param name="pSetter">PropertySetterCore&lt;T&gt;.</param>
    /// <returns>True if a property setter has been called.</returns>
    protected virtual bool SetInterceptor<T> (string pPropertyName, T pValue, PropertySetterCore<T> pSetter) {
      // The base implementation never intercepts; returning false tells the setter to perform the
      // set itself.
      return false;
    }

    /// <summary>
    /// Delegate describing a concrete property getter.
    /// </summary>
    protected delegate T PropertyGetterCore<T>();

    /// <summary>
    /// Delegate describing a concrete property setter.
    /// </summary>
    protected delegate void PropertySetterCore<T>(T value);

    private ReadOnlyEntityList<T> GetRelatedList<T> (string pKey) where T : Entity {
      if (mRelatedItemsMap == null) return null;
      object val;
      // The cast assumes the list was stored under this key with the same T.
      if (mRelatedItemsMap.TryGetValue(pKey, out val)) return (ReadOnlyEntityList<T>)val;
      return null;
    }

    private void SetRelatedList<T> (string pKey, ReadOnlyEntityList<T> pValue) where T : Entity {
      // The map is created on first store; until then every lookup returns null.
      if (mRelatedItemsMap == null) mRelatedItemsMap = new Dictionary<string, object>();
      mRelatedItemsMap[pKey] = pValue;
    }

    /// <summary>
    /// Raises the <see cref="ColumnChanging" /> event.
    /// </summary>
    /// <param name="pArgs">A <see cref="DataColumnChangeEventArgs" /> that contains the event data.</param>
    protected internal virtual void OnColumnChanging(DataColumnChangeEventArgs pArgs) {
      if (ColumnChanging != null) {
        ColumnChanging(this, pArgs);
      }
    }

    /// <summary>
    /// Raises the <see cref="ColumnChanged" /> event.
    /// </summary>
    /// <param name="pArgs">A <see cref="DataColumnChangeEventArgs" /> that contains the event data.</param>
    protected internal virtual void OnColumnChanged(DataColumnChangeEventArgs pArgs) {
      if (ColumnChanged != null) {
        ColumnChanged(this, pArgs);
      }
    }

    /// <summary>
    /// Raises the <see cref="PropertyChanged"/> event.
    /// </summary>
    /// <param name="pArgs">A PropertyChangedEventArgs that contains the event data.</param>
    protected internal virtual void OnPropertyChanged(PropertyChangedEventArgs pArgs) {
      // Change notices are suppressed while the entity is still being populated.
      if (!IsUnderConstruction && PropertyChanged != null) {
        PropertyChanged(this, pArgs);
      }
    }
    #endregion

    #region Methods to support Serialization

    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context) {
      // Deserialization does not run the constructor, so the flag stays false, and IsDeserializing
      // stays true, until this callback runs.
      mDeserializationComplete = true;
    }

    /// <summary>
    /// Typed version used by DataSet, Zap, and Serialization code to push datasource
    /// value into an empty SurrogateEntity.
    /// </summary>
    protected internal virtual void UpdateNullEntity() { }

    /// <summary>
    /// Internal method used by various PersistenceManager methods to set the IsNullEntity property to true.
    /// </summary>
    internal void SetNullEntity() {
      mIsNullEntity = true;
    }
    #endregion

    #region Static Methods

    internal static ICollection GetColumnValues(IEnumerable pEntities, EntityColumn pEntityColumn) {
      Set valueSet = new Set();
      foreach (Entity e in pEntities) {
        // Do not gather from detached entities.
        if (e.RowState == DataRowState.Detached) continue;
        // NOTE: passes column name only because this col could belong to
        // any passed entity.
        object val = e.GetColumnValue(pEntityColumn.ColumnName);
        if (val != null) {
          valueSet.Add(val);
        }
      }
      return valueSet.Items;
    }

    internal static ICollection GetColumnValues(IEnumerable pEntities, DataColumn pValueColumn) {
      Set valueSet = new Set();
      foreach (Entity e in pEntities) {
        // Do not gather from detached entities.
        if (e.RowState == DataRowState.Detached) continue;
        object val = e.GetColumnValue(pValueColumn);
        if (val != null) {
          valueSet.Add(val);
        }
      }
      return valueSet.Items;
    }

    internal static ICollection GetColumnValues(IEnumerable pEntities, EntityColumn[] pValueColumns) {
      // A single column goes to the scalar overload, so the result holds plain values instead of
      // one-element arrays. For example, one column gives {5, 7}, while two columns give {[5,"A"],
      // [7,"B"]}.
      if (pValueColumns.Length == 1) {
        return GetColumnValues(pEntities, pValueColumns[0]);
      }
      Set valueSet = new Set();
      foreach (Entity e in pEntities) {
        // Do not gather from detached entities.
        if (e.RowState == DataRowState.Detached) continue;
        // NOTE: passes column name only because this col could belong to
        // any passed entity.
        object[] vals = e.GetColumnValues(pValueColumns);
        // Each entity adds its whole value array, including arrays whose entries are null.
        valueSet.Add(vals);
      }

      return valueSet.Items;
    }

    internal static ICollection GetColumnValues(IEnumerable pEntities, DataColumn[] pValueColumns) {
      if (pValueColumns.Length == 1) {
        return GetColumnValues(pEntities, pValueColumns[0]);
      }
      Set valueSet = new Set();
      foreach (Entity e in pEntities) {
        // Do not gather from detached entities.
        if (e.RowState == DataRowState.Detached) continue;
        object[] vals = e.GetColumnValues(pValueColumns);
        valueSet.Add(vals);
      }

      return valueSet.Items;
    }
    #endregion

    private void UndoMappedTempId (DataRowState pDataRowState) {
      switch (pDataRowState) {
        case DataRowState.Added:
          // An Added row being undone has its temporary id marked as mapped (true); a Detached row
          // has it marked false.
          PersistenceManager.MarkTempIdAsMapped(this, true);
          break;
        case DataRowState.Detached:
          PersistenceManager.MarkTempIdAsMapped(this, false);
          break;
      }
    }
  }
}
