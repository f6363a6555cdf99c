/*
 * Describes one mapped entity of an object model: its source definition (table, stored procedure
 * or web method), its property, relation-property, parameter and enum lists, and its class naming
 * and inheritance settings. Entity ids, base entities, data sources and relations are all resolved
 * through the shared Root on each read. After load or deep clone, Register takes a class id from
 * the root; Fixup then re-parents children, keeps an XML snapshot for later restore, drops
 * relation properties whose relation does not resolve, and checks the base class. Most setters
 * compare against the current value, set Modified, push the change to subclasses or related
 * entities, and raise static events that every subscriber hears for every instance. Inheritance is
 * held as a base class id, and attaching or detaching links each property to a base property by
 * id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Text;
using System.Xml;
using FensaFen.Persistence;
using FensaFen.Util;
using System.Xml.Serialization;


namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// MetaEntity represents the Object Mapper mapping used to map an rdb SQL datasource
  /// object (table) to an FensaFen framework Entity derived Object.
  /// Instances of the MetaEntity class are the primary descriptor objects
  /// passed from one framework object to another in order to access
  /// all of the mapping information associated with a datasource object.
  /// </summary>
  [XmlRoot(ElementName="rdbEntity")]
  public class MetaEntity : MetaBase {
    /// <summary>
    /// The <see cref="ClassNameChanged"/> event is fired whenever the mapped class name is changed.
    /// </summary>
    public static event EventHandler<PropertyValueChangedEventArgs> ClassNameChanged;
    /// <summary>
    /// The <see cref="PropertyNamesChanged"/> event is generally fired whenever a property name relevant
    /// to the entity has been changed.
    /// </summary>
    public static event EventHandler PropertyNamesChanged;
    /// <summary>
    /// Raised through OnEntityMessageSet when a setter refuses or alters a requested value; it
    /// carries the text and a status, and the sender identifies the entity.
    /// </summary>
    public static event EventHandler<MessageEventArgs> EntityMessageSet;
    public static event EventHandler EntityRelationsChanged;
    public static event EventHandler SubclassesChanged;
    /// <summary>
    /// These are mutable statics, so a change applies to every entity without a base entity when
    /// BaseRowClassName or BaseTableClassName is next read.
    /// </summary>
    public static string DefaultBaseRowClassName = "FensaFen.Persistence.Entity";
    public static string DefaultBaseTableClassName = "FensaFen.Persistence.EntityTable";

    /// <summary>
    /// Creates an instance of <see cref="MetaEntity"/>. 
    /// </summary>
    public MetaEntity() {
      // Starts at -1; Register later passes the current id to the root's RegisterId and keeps
      // whatever id comes back.
      mClassId = -1;
      mModTs = DateTime.Now;

      // XmlSerializer needs this public parameterless constructor; when the XML has a dataSourceId
      // attribute, that value replaces this default.
      mDataSourceId = 9999;
    }

    /// <summary>
    /// GetPossibleBaseClasses uses this form with 0 to build its placeholder entry.
    /// </summary>
    public MetaEntity(int pDataSourceId) {
      mClassId = -1;
      mModTs = DateTime.Now;

      mDataSourceId = pDataSourceId;
    }

    // Called whenever an object is deserialized or deep cloned
    public override void Register(OrmRoot pRoot) {
      base.Register(pRoot);
      // The id returned by the root replaces ClassId, so after loading or cloning the entity may
      // carry a different id than the one it was serialized with.
      ClassId = pRoot.RegisterId(ClassId, this);
    }

    public override void Fixup() {
      base.Fixup();

      // Re-points Parent on each child list and on whichever source objects exist.
      MetaProperties.Parent = this;
      MetaRelationProperties.Parent = this;
      MetaEnums.Parent = this;
      MetaParameters.Parent = this;

      if (this.MetaTable != null) MetaTable.Parent = this;
      if (this.MetaProcedure != null) MetaProcedure.Parent = this;
      if (this.MetaWebMethod != null) MetaWebMethod.Parent = this;

      // The snapshot is taken only on the first Fixup, so later calls keep the XML that
      // DeserializeBackupEntity restores from.
      if (mBackupEntity == null) mBackupEntity = this.SerializeToString();
      // handle special case
      RemoveUnusedRelationProperties();
      // When the base entity has included properties that no property here can inherit, loading
      // stops with an exception instead of leaving a partial inheritance link.
      if (this.BaseEntity != null && GetMissingBaseClassProperties(this.BaseEntity).Count > 0) {
        throw new FensaFenException(String.Format(
          "Class {0} is missing properties defined on the base class.\n" +
          "This might happen if the OM file has been modified outside of the Object Mapper.",
          this.ClassName));
      }
    }

    public MetaEntity DeserializeBackupEntity() {
      if (mBackupEntity == null) return null;
      // Registration on the root is suppressed while the copy is built and turned back on
      // afterwards; the copy gets the same snapshot string, so it can be restored again.
      Root.RegistrationSuppressed = true;
      MetaEntity mMetaEntity = (MetaEntity)DeserializeFromString(mBackupEntity);
      mMetaEntity.mBackupEntity = mBackupEntity;
      Root.RegistrationSuppressed = false;
      return mMetaEntity;
    }

    /// <summary>
    /// Gets or sets whether this entity has been modified.
    /// If the entity has been modified, its modification timestamp is also set.
    /// </summary>
    [XmlIgnore]
    public bool Modified {
      get { return mModified; }
      set {
        // Writes are ignored when there is no root or the root suppresses modification, so the
        // flag keeps its old value.
        if (Root == null || Root.ModificationSuppressed) return;
        if (mModified == value) return;
        // The assignment sits inside the condition: only a change to true stamps ModTs and calls
        // MarkModified, while a change to false just clears the flag.
        if ((mModified = value)) {   // only time we set this.
          mModTs = DateTime.Now;
          MarkModified();
        }
      }
    }

    /// <summary>
    /// Version and Namespace read through to the root. Their setters are empty because
    /// XmlSerializer needs a setter, so on load the root's values win over whatever the XML holds.
    /// </summary>
    [XmlAttribute(AttributeName = "omVersion")]
    public string Version {
      get { return Root.Version; }
      set {}
    }

    /// <summary>
    /// Only meaningful for entities which have an associated table since stored procs
    /// and web services do not have associated schemas.
    /// IsValidated should always return true if the entity is abstract.
    /// </summary>
    [XmlIgnore]
    public bool IsValidated {
      // An abstract entity reads as validated even after IsValidated is set to false, because the
      // setter only stores mIsValidated.
      get { return mIsValidated || mIsAbstract; }
      set { mIsValidated = value; }
    }

    /// <summary>
    ///true if  there are ancestors above this entity. 
    /// </summary>
    [XmlIgnore]
    public bool IsInherited {
      // Recomputed from the BaseEntity lookup on each read; the setter ignores its value.
      get { return BaseEntity != null; }
      set {}
    }

    [XmlAttribute(AttributeName = "namespace")]
    public string Namespace {
      get { return Root.Namespace; }
      set { }
    }
 
    /// <summary>
    /// Identifies the datasource used to connect to the database.
    /// </summary>
    [XmlAttribute(AttributeName = "dataSourceId")]
    public int DataSourceId {
      get { return mDataSourceId; }
      set { mDataSourceId = value; }
    }
    /// <summary>
    /// returns the datasource key which this entity associates with. <see cref="DataSourceId"/>
    /// used internally by the object model and client applications.
    /// </summary>
    [XmlAttribute(AttributeName = "dataSourceKeyName")]
    public string DataSourceKeyName {
      get {
        // Resolved through the root on each read; an id with no matching data source gives an
        // empty key rather than null.
        MetaDataSource metaDataSource = Root.GetMetaDataSourceById(DataSourceId);
        return metaDataSource == null ? String.Empty : metaDataSource.Key;
      }
      set {}
    }
 
    /// <summary>
    /// Returns the ClassId within the current object model.
    /// Not necessarily unique.
    /// </summary>
    [XmlAttribute(AttributeName = "classId")]
    public int ClassId {
      get { return mClassId; }
      // A plain store with no Modified flag and no event; Register overwrites it with the root's
      // id.
      set { mClassId = value; }
    }

    [XmlAttribute(AttributeName = "className")]
    public string ClassName {
      get {
        // set up initial names for table or procedure types
        if (UniqueName.Length == 0) {
          if (MetaTable != null) {
            UniqueName = GetUniqueName(MetaTable.SqlTableName);
          }
          if (MetaProcedure != null) {
            UniqueName = GetUniqueName(MetaProcedure.SqlProcedureName);
          }
          if (MetaWebMethod != null) {
            UniqueName = GetUniqueName(MetaWebMethod.ResponseTypeName);
          }
        }
        return UniqueName;
      }
      set {
        if (UniqueName == value)
          return;
        // Only the first non-empty name before any rename is remembered; later renames leave it
        // alone until OldClassName is set back to null.
        if (mOldClassName == null && UniqueName != null && UniqueName.Length > 0)
          mOldClassName = UniqueName;
        object oldValue = UniqueName;
        // The requested name goes through GetUniqueName, so the stored name can differ from value.
        UniqueName = GetUniqueName(value);
        Modified = true;
        // Passing false limits the marking to direct subclasses; the call returns at once unless
        // this entity is abstract.
        MarkSubclassesModified(false);
        MarkRelatedEntitiesModified();
        // Only the third argument, the previous name, is non-null; listeners read the new name
        // from the sender.
        OnClassNameChanged(new PropertyValueChangedEventArgs((string)null, (object)null, oldValue));
      }
    }

    [XmlAttribute(AttributeName = "pluralClassName")]
    public string PluralClassName {
      get {
        // Filled lazily from CalculatedPluralClassName and then cached, so a later ClassName
        // change leaves the plural alone. Setting it to null or empty makes the next read
        // recalculate it.
        if (String.IsNullOrEmpty(mPluralClassName)) {
          mPluralClassName = CalculatedPluralClassName;
        }
        return mPluralClassName;
      }
      set {
        if (mPluralClassName == value) return;
        mPluralClassName = value;
        Modified = true;
        MarkRelatedEntitiesModified();
      }
    }

    [XmlAttribute(AttributeName = "isAbstract")]
    public bool IsAbstract {   
      get { return mIsAbstract; }
      // Unlike most setters here, this one neither sets Modified nor notifies subclasses, although
      // ColumnSelectionOption and SourceType both depend on it.
      set {
        if (mIsAbstract == value)
          return;

        mIsAbstract = value;
      }
    }

    [XmlAttribute(AttributeName = "baseClassId")]
    public int BaseClassId {
      get { return mBaseClassId; }
      set {
        if (mBaseClassId == value) return;
        // With no root the id is stored unchecked; with a root the value must resolve to an entity
        // or the entity is detached.
        if (Root != null) { // this object might not be attached to an existing model.
          // A value that matches no entity detaches the entity, which stores 0 instead of value.
          // For example, setting 42 when no entity has id 42 leaves BaseClassId at 0.
          MetaEntity metaEntityBase = Root.GetMetaEntityById(value);
          if (metaEntityBase != null) {
            if (!CanAttachToBase(metaEntityBase))
              throw new Exception(""); // force back out
            AttachToBase(metaEntityBase);
          } else {
            DetachFromBase(true);
          }
        } else {
          mBaseClassId = value;
        }
        Modified = true;
      }
    }

    [XmlIgnore]
    public string BaseClassName {
      get {
        MetaEntity metaEntity = BaseEntity;
        return metaEntity == null ? String.Empty : metaEntity.ClassName;
      }
    }

    [XmlIgnore]
    public MetaEntity BaseEntity {
      get {
        // Looked up by id on each read; a detached entity has no base, which also makes
        // IsInherited false.
        if (Root == null) return null; 
        else return Root.GetMetaEntityById(BaseClassId);
      }
    }

    [XmlAttribute(AttributeName = "useGenerics")]
    public bool UseGenerics {
      get {
        // While a base exists, the value comes recursively from the top of the chain and this
        // entity's own mUseGenerics is not used.
        return IsInherited ? BaseEntity.UseGenerics : mUseGenerics;
      }
      set {
        if (mUseGenerics == value) return;
        if (IsInherited) {
          OnEntityMessageSet("This property is inherited and cannot be modified except on the base class", MessageStatus.Warning);
          return;
        } else {
          mUseGenerics = value;
          Modified = true;
          // Passing true also marks the subclasses of abstract subclasses, so the whole hierarchy
          // below is marked.
          MarkSubclassesModified(true);
        }
      }
    }

    [XmlAttribute(AttributeName = "webEnabled")]
    public WebEnabledOption WebEnabled {
      get { return mWebEnabled; }
      set {
        if (mWebEnabled == value) return;
        if (value == WebEnabledOption.AsWebMethod) {
          // AsWebMethod on a procedure or web-method entity is turned into AsRelatedObject with a
          // warning; Modified and the later steps still run.
          if (SourceType == EntitySourceType.StoredProc || SourceType == EntitySourceType.WebMethod) {
            mWebEnabled = WebEnabledOption.AsRelatedObject;
            OnEntityMessageSet("Entities backed by stored procedures and web services cannot be published.", MessageStatus.Warning);
          } else {
            mWebEnabled = value;
          }
        } else {
          mWebEnabled = value;
        }
        Modified = true;
        // Any option other than No marks every property as Enabled.
        var flagType = mWebEnabled == WebEnabledOption.No ? WebServiceVisibility.NotWebEnabled : WebServiceVisibility.Enabled;
        MarkPropertiesWebVisibility(flagType);
        MarkSubclassesModified(true);
      }
    }

    [XmlIgnore]
    public string OldClassName {
      get { return mOldClassName; }
      set { mOldClassName = value; }
    }
  
    /// <summary>
    /// Gets the base row class name.
    /// The class name of the base entity, or the default base row class name
    /// when this entity has no base entity.
    /// </summary>
    [XmlAttribute(AttributeName = "baseRowClassName")]
    public string BaseRowClassName {
      get {
        // For example, base class Person gives BaseRowClassName "Person" and BaseTableClassName
        // "PersonDataTable". With no base, the defaults "FensaFen.Persistence.Entity" and
        // "FensaFen.Persistence.EntityTable" apply.
        return BaseClassName.Length > 0 ? BaseClassName : DefaultBaseRowClassName;
      }
      set { }
    }

    /// <summary>
    /// Gets the base table class name.
    /// The class name of the base entity followed by "DataTable", or the default base table
    /// class name when this entity has no base entity.
    /// </summary>
    [XmlAttribute(AttributeName = "baseTableClassName")]
    public string BaseTableClassName {
      get {
        return BaseClassName.Length > 0 ? BaseClassName + "DataTable" : DefaultBaseTableClassName;
      }
      set { }
    }

    [XmlAttribute(AttributeName = "autoPropertyNaming")]
    public bool AutoPropertyNaming {
      get { return mAutoPropertyNaming; }
      set {
        if (mAutoPropertyNaming == value) return;
        mAutoPropertyNaming = value;
        // Switching on forces a rename of every property and raises PropertyNamesChanged;
        // switching off leaves the current names in place.
        if (mAutoPropertyNaming) {
          foreach (MetaProperty metaProperty in MetaProperties)
            metaProperty.ForcePropertyRename();
          OnPropertyNamesChanged(EventArgs.Empty);
        }
        Modified = true;
      }
    }

    public void SetDefaultBaseRowClassName() {
      BaseRowClassName = DefaultBaseRowClassName;
    }

    public void SetDefaultBaseTableClassName() {
      BaseTableClassName = DefaultBaseTableClassName;
    }

    [XmlAttribute(AttributeName = "columnSelectionOption")]
    public ColumnSelectionOption ColumnSelectionOption {
      get {
        return mColumnSelectionOption;
      }
      set {
        // The requested value is used only for table-backed, non-abstract entities. Procedures and
        // web methods always get SelectAllColumns and abstract entities get AllowColumnSelection.
        // Modified is set even when nothing changed, because there is no equality check.
        if (SourceType == EntitySourceType.StoredProc) {
          mColumnSelectionOption = ColumnSelectionOption.SelectAllColumns;
        } else if (SourceType == EntitySourceType.WebMethod) {
          mColumnSelectionOption = ColumnSelectionOption.SelectAllColumns;
        } else if (IsAbstract) {
          mColumnSelectionOption = ColumnSelectionOption.AllowColumnSelection;
        } else {
          mColumnSelectionOption = value;
        }
        Modified = true;
      }
    }

    [XmlAttribute(AttributeName = "displayNameExpression")]
    public string DisplayNameExpression {
      get {
        return mDisplayNameExpression;
      }
      set {
        // Unchanged values return early, so no modification timestamp is recorded for them.
        if (mDisplayNameExpression == value) return;
        mDisplayNameExpression = value;
        Modified = true;
      }
    }

    [XmlAttribute(AttributeName = "modTs")]
    public DateTime ModTs {
      get { return mModTs; }
      set { mModTs = value; }
    }

    [XmlAttribute(AttributeName="sourceType")]
    public EntitySourceType SourceType {
      // The precedence runs table, procedure, web method, abstract, so an abstract entity with a
      // table reports the table's type. That is the opposite of ClassName, where the web method
      // name wins.
      get {
        if (MetaTable != null)
          return MetaTable.SourceType;
        if (MetaProcedure != null)
          return EntitySourceType.StoredProc;
        if (MetaWebMethod != null)
          return EntitySourceType.WebMethod;
        if (IsAbstract)
          return EntitySourceType.Abstract;
        return EntitySourceType.None;
      }
      // Output-only attribute: the setter ignores its value because the type is always derived
      // from the source objects.
      set {}
    }
    
    [XmlIgnore]
    public string SourceName {
      get {
        if (MetaTable != null) return MetaTable.SqlTableName;
        if (MetaProcedure != null) return MetaProcedure.SqlProcedureName;
        // Reads the backing field directly, which gives the same object as the MetaWebMethod
        // property.
        if (MetaWebMethod != null) return mMetaWebMethod.ResponseTypeName;
        return String.Empty;
      }
    }

    [XmlIgnore]
    public string Owner {
      get {
        if (MetaTable != null) return MetaTable.Owner;
        if (MetaProcedure != null) return MetaProcedure.Owner;
        if (MetaWebMethod != null) return MetaWebMethod.Service;
        return String.Empty;
      }
    }

    [XmlIgnore]
    public Exception Exception {
      get { return mException; }
      set {
        // Setting an exception clears any stored message, so ErrorMessage then returns the
        // exception's message.
        mException = value;
        mErrorMessage = null;
      }
    }

    [XmlIgnore]
    public string ErrorMessage {
      get {
        // The precedence is an explicitly set message, then the exception's message, then an empty
        // string.
        if (mErrorMessage != null) return mErrorMessage;
        if (mException != null) return mException.Message;
        return String.Empty;
      }
      set { mErrorMessage = value; }
    }

    [XmlElement(ElementName="sql")]
    public MetaTable MetaTable {
      get { return mMetaTable; }
      set { 
        // value must be non-null, because Parent is set on it straight away; the same holds for
        // the procedure and web method setters.
        mMetaTable = value;
        mMetaTable.Parent = this;
      }
    }

    [XmlElement(ElementName="storedProcedure")]
    public MetaProcedure MetaProcedure {
      get { return mMetaProcedure; }
      set { 
        mMetaProcedure = value;
        mMetaProcedure.Parent = this;
      }
    }

    [XmlElement(ElementName="webMethod")]
    public MetaWebMethod MetaWebMethod {
      get { return mMetaWebMethod; }
      set { 
        mMetaWebMethod = value;
        mMetaWebMethod.Parent = this;
      }
    }

    /// <summary>
    /// Without an XmlIgnore or attribute mapping, XmlSerializer writes this as a child element
    /// named after the property.
    /// </summary>
    public bool HasExplicitPrimaryKey {
      get { return mHasExplicitPrimaryKey; }
      set { mHasExplicitPrimaryKey = value; }
    }

    [XmlIgnore]
    public bool HasPrimaryKey {
      get {
        // Scans the properties on each read and stops at the first key column.
        foreach (MetaProperty metaProperty in MetaProperties) {
          if (metaProperty.IsPrimaryKeyColumn)
            return true;
        }
        return false;
      }
    }

    [XmlIgnore]
    public List<MetaProperty> PrimaryKey {
      get {
        // A new list on each call, in property order; it is empty when no property is a key
        // column.
        List<MetaProperty> pk = new List<MetaProperty>();
        foreach (MetaProperty metaProperty in MetaProperties) {
          if (metaProperty.IsPrimaryKeyColumn)
            pk.Add(metaProperty);
        }
        return pk;
      }
    }

    [XmlIgnore]
    public bool KeyModified {
      get {
        // Without an explicit key this always reports true. Otherwise, for example, a property
        // flagged as a key column but not as an explicit key makes it true.
        if (!HasExplicitPrimaryKey) return true;
        foreach (MetaProperty metaProperty in MetaProperties) {
          if (metaProperty.IsPrimaryKeyColumn != metaProperty.IsExplicitPrimaryKeyColumn)
            return true;
        }
        return false;
      }
    }

    [XmlElement(ElementName="property")]
    public MetaPropertyList MetaProperties {
      get {
        // Created on first read and parented here, so callers never receive null; the
        // relation-property and parameter lists below follow the same pattern.
        if (mMetaProperties == null) {
          mMetaProperties = new MetaPropertyList();
          mMetaProperties.Parent = this;
        }
        return mMetaProperties;
      }
      set { 
        mMetaProperties = value;
        mMetaProperties.Parent = this;
      }
    }

    [XmlElement(ElementName="relationProperty")]
    public MetaRelationPropertyList MetaRelationProperties {
      get {
        if (mMetaRelationProperties == null) {
          mMetaRelationProperties = new MetaRelationPropertyList();
          mMetaRelationProperties.Parent = this;
        }
        return mMetaRelationProperties;
      }
      set { 
        mMetaRelationProperties = value;
        mMetaRelationProperties.Parent = this;
      }
    }

    [XmlElement(ElementName="parameter")]
    public MetaParameterList MetaParameters {
      get {
        if (mMetaParameters == null) {
          mMetaParameters = new MetaParameterList();
          mMetaParameters.Parent = this;
        }
        return mMetaParameters;
      }
      set { 
        mMetaParameters = value;
        mMetaParameters.Parent = this;
      }
    }

    [XmlElement(ElementName="enum")]
    public MetaEnumList MetaEnums {
      get {
        // While IsEnumEntity is false, each read replaces the list with a fresh empty one parented
        // to this entity.
        if (mMetaEnums == null || !IsEnumEntity) {
          mMetaEnums = new MetaEnumList();
          mMetaEnums.Parent = this;
        }
        return mMetaEnums;
      }
      set { 
        mMetaEnums = value;
        mMetaEnums.Parent = this;
      }
    }

    /// <summary>
    /// This is an odd one. We don't want to clear the list of enums in case the user
    /// wants to keep them around. On the other hand, we don't want the *.mpg file 
    /// generator to create the Enum classes etc if this ain't an enum.
    /// </summary>
    [XmlElement(ElementName = "isEnum")]
    public bool IsEnumEntity {
      get { return mIsEnumEntity; }
      set {
        if (mIsEnumEntity == value) return;
        mIsEnumEntity = value;
        // Switching on pulls enum values from the data source when attached. Only OrmUserException
        // escapes; other exceptions are swallowed and the flag stays on.
        if (value == true) {
          try {
            if (Root != null)
              MetaDataSource.SchemaHelper.UpdateEnumsFromDs(this);
          } catch (Exception e) {
            if (e is OrmUserException)
              throw;
          }
        } else {
          // Switching off clears the enum id property and the description column, which requires a
          // MetaTable.
          MetaTable.EnumIdProperty = null;
          MetaTable.EnumDescriptionColumnName = String.Empty;
        }
        mIsEnumEntity = value;
        Modified = true;
      }
    }

    [XmlIgnore]
    public MetaDataSource MetaDataSource {
      // Resolved through the root from the stored id on each read.
      get { return Root.GetMetaDataSourceById(mDataSourceId); }
    }
    
    /// <summary>
    /// Used to test to see if this entity can connect to its database. 
    /// </summary>
    /// <returns> true, if the connection to the database is success, false if not. </returns>
    public bool CheckConnection() {
      // Returns false when the id matches no data source instead of trying a connection.
      return MetaDataSource == null ? false : MetaDataSource.CheckConnection();
    }

    #region InternalMethods

    #region MarkModified
    public override void MarkModified() {
      // The base runs before the suppression check. The field is set directly, which bypasses the
      // Modified setter's equality test, so ModTs is restamped even on an entity that is already
      // modified.
      base.MarkModified();
      if (Root == null || Root.ModificationSuppressed) return;
      mModified = true;
      mModTs = DateTime.Now;
    }

    public void MarkSubclassesModified(bool pDeepSearch) {
      // return from procedure if this entity is not abstract
      if (!IsAbstract) return;
      // return from procedure when this entity is not associated with any model 
      if (Root == null || Root.ModificationSuppressed) return;
      List<MetaEntity> metaSubclasses = GetSubclassEntities(pDeepSearch);
      foreach (MetaEntity subclass in metaSubclasses) {
        subclass.MarkModified();
      }
      // Raised even when the subclass list is empty.
      OnSubclassesChanged(EventArgs.Empty);
    }

    private void MarkRelatedEntitiesModified() {
      if (Root == null)
        return;
      List<MetaRelation> associatedRelations = Root.GetAssociatedRelations(this);
      foreach (MetaRelation metaRelation in associatedRelations) {
        // Both ends of each associated relation are marked except this entity itself, which the
        // callers have already marked through Modified.
        if (metaRelation.ParentEntity.ClassId != ClassId)
          metaRelation.ParentEntity.MarkModified();
        if (metaRelation.ChildEntity.ClassId != ClassId)
          metaRelation.ChildEntity.MarkModified();
      }
    }

    private void MarkPropertiesWebVisibility(WebServiceVisibility pFlag) {
      foreach (MetaProperty metaProperty in MetaProperties) {
        metaProperty.SetWebEnabled(pFlag);
      }
    }

    #endregion

    #region Entity hierarchy

    public List<MetaEntity> GetSubclassEntities(bool pDeepSearch) {
      return GetSubclassEntities(pDeepSearch, false);
    }

    /// <summary>
    /// Direct subclasses are those whose BaseClassId equals ClassId. Recursion goes only through
    /// abstract subclasses. For example, with abstract A, abstract B and concrete C below B, and
    /// concrete D below A, a deep search for concrete entities from A gives C and D, while a
    /// shallow search gives B and D.
    /// </summary>
    public List<MetaEntity> GetSubclassEntities(bool pDeepSearch, bool pConcreteOnly) {
      List<MetaEntity> lvl1 = new List<MetaEntity>();
      foreach (MetaEntity metaEntity in Root.MetaEntities) {
        if (Object.ReferenceEquals(metaEntity, this))
          continue;
        if (metaEntity.BaseClassId == ClassId) {
          if (!metaEntity.IsAbstract || !pConcreteOnly)
            lvl1.Add(metaEntity);
          if (pDeepSearch && metaEntity.IsAbstract) {
            lvl1.AddRange(metaEntity.GetSubclassEntities(pDeepSearch, pConcreteOnly));
          }
        }
      }
      return lvl1;
    }

    /// <summary>
    /// Returns a list containing the current MetaEntity (if it is an implementation) or
    /// all concrete subclass entities (if it is an abstract implementation)
    /// </summary>
    public List<MetaEntity> GetConcreteImplementations() {
      // A concrete entity returns a one-item list holding itself; an abstract one returns every
      // concrete descendant found by a deep search.
      return (IsAbstract) ? GetSubclassEntities(true, true) : new List<MetaEntity> { this };
    }

    public List<MetaEntity> GetPossibleBaseClasses() {
      List<MetaEntity> lvl1 = new List<MetaEntity>();
      // The "[None]" placeholder has no root and keeps ClassId -1, so assigning its name sets no
      // flags and marks no related entities.
      MetaEntity metaEntity1 = new MetaEntity(0) { ClassName = "[None]" };
      lvl1.Add(metaEntity1);
      foreach (MetaEntity metaEntity2 in Root.MetaEntities) {
        // IsDescendedFrom counts the entity itself, so this entity and its descendants are
        // excluded; that keeps the hierarchy free of cycles.
        if (!metaEntity2.IsDescendedFrom(this) && metaEntity2.IsAbstract)
          lvl1.Add(metaEntity2);
      }
      return lvl1;
    }

    public bool IsDescendedFrom(MetaEntity pMetaEntity) {
      // The loop climbs BaseEntity one level at a time through the root until an entity has no
      // base.
      if (pMetaEntity == this) return true;
      for (MetaEntity mBase = BaseEntity; mBase != null; mBase = mBase.BaseEntity) {
        // could be reference equals, but why risk it.
        if (mBase == pMetaEntity)
          return true;
      }
      return false;
    }

    public void AttachToBase(MetaEntity pBaseEntity) {
      // Links left from any earlier base are cleared before new ones are made.
      foreach (MetaProperty metaProperty in MetaProperties) {
        metaProperty.InheritedPropertyId = 0;
      }
      foreach (MetaProperty metaPropertyBase in pBaseEntity.MetaProperties) {
        if (!metaPropertyBase.IsIncluded)
          continue;
        // Precondition: each included base property needs a property with the same name here, or
        // the CanInheritFrom call below is made on null.
        MetaProperty metaProperty = MetaProperties.GetByPropertyName(metaPropertyBase.Name);
        if (metaProperty.CanInheritFrom(metaPropertyBase))
          metaProperty.InheritedPropertyId = metaPropertyBase.PropertyId;
      }
      // The id is stored before the root attaches inherited relations, so the root sees the new
      // base.
      mBaseClassId = pBaseEntity.ClassId;
      Root.AttachInheritedRelations(this);
      OnEntityRelationsChanged(null);
    }

    public void DetachFromBase(bool pRaiseOnEntityRelationsChanged) {
      foreach (MetaProperty metaProperty in MetaProperties) {
        if (metaProperty.IsInherited) {
          // The base property is captured before the link id is cleared; name, access type and
          // readonly status are then copied from it and the property is forced back to included.
          MetaProperty metaPropertyBase = metaProperty.InheritedProperty;
          metaProperty.InheritedPropertyId = 0;
          metaProperty.Name = metaPropertyBase.Name;
          metaProperty.AccessType = metaPropertyBase.AccessType;
          metaProperty.Readonly = metaPropertyBase.Readonly;
          metaProperty.IsIncluded = true;
        }
      }
      mBaseClassId = 0;
      Root.DetachInheritedRelations(this);
      // The BaseClassId setter passes true, so its listeners hear about detachment.
      if (pRaiseOnEntityRelationsChanged)
        OnEntityRelationsChanged(null);
    }

    public bool CanAttachToBase(MetaEntity pBaseEntity) {
      // Each missing property adds a line such as "Property Name: 'Id'  Type: 'Int32'" to the
      // warning.
      List<MetaProperty> missing = GetMissingBaseClassProperties(pBaseEntity);
      if (missing.Count > 0) {
        StringBuilder sb = new StringBuilder("The following properties cannot be found on the current entity. These" +
          " must be set before it can inherit from this base class \n\n");
        foreach (MetaProperty miss in missing) {
          sb.Append(String.Format("\tProperty Name: '{0}'  Type: '{1}'\n", miss.Name, miss.DataTypeName));
        }
        OnEntityMessageSet(sb.ToString(), MessageStatus.Warning);
        return false;
      }

      return true;
    }

    public void DetachSubclasses() {
      // Only direct subclasses are detached; each one raises EntityRelationsChanged.
      List<MetaEntity> subclasses = GetSubclassEntities(false);
      foreach (MetaEntity metaEntity in subclasses) {
        metaEntity.DetachFromBase(true);
      }
    }

    public void UpdateSubclasses(MetaProperty pBaseProperty) {
      // Each direct subclass links or unlinks its same-named property, then recurses with that
      // property as the new base property, so the change reaches the whole hierarchy. Each
      // subclass must have a property with that name.
      List<MetaEntity> subclasses = GetSubclassEntities(false, false);
      foreach (MetaEntity entity in subclasses) {
        MetaProperty subProperty = entity.MetaProperties.GetByPropertyName(pBaseProperty.Name);
        if (pBaseProperty.IsIncluded) {
          subProperty.InheritedPropertyId = pBaseProperty.PropertyId;
        } else {
          subProperty.InheritedPropertyId = 0;
        }
        entity.UpdateSubclasses(subProperty);
      }

    }

    public bool CanInheritProperty(MetaProperty pMetaProperty) {
      // True when any property here could inherit, whatever its name; AttachToBase matches by name
      // instead.
      foreach (MetaProperty metaPropertyTest in MetaProperties) {
        if (metaPropertyTest.CanInheritFrom(pMetaProperty))
          return true;
      }
      return false;
    }

    public MetaProperty GetMetaProperty(MetaProperty pBaseClassMetaProperty) {
      // A property owned here is returned as is. Otherwise the match is the property whose
      // InheritedPropertyId equals the argument's InheritedPropertyId, and null is returned when
      // the argument is not inherited from.
      if (pBaseClassMetaProperty.ParentEntity == this) {
        return pBaseClassMetaProperty;
      }
      if (!pBaseClassMetaProperty.IsInheritedFrom) return null;
      foreach (MetaProperty metaProperty in MetaProperties) {
        if (metaProperty.InheritedPropertyId == pBaseClassMetaProperty.InheritedPropertyId)
          return metaProperty;
      }
      return null;
    }

    #endregion

    #region MetaRelationProperty methods

    public void AddMetaRelationProperties(MetaRelation pMetaRelation, bool pIsChildProperty) {
      // The self-referential flag is set only when adding the child side of a relation whose
      // parent and child class are the same. Because the duplicate check includes the flag, such a
      // relation can hold two relation properties, one for each side.
      bool isSelfReferentialChild = pIsChildProperty && (pMetaRelation.ParentClassId == pMetaRelation.ChildClassId);
      if (MetaRelationProperties.ContainsMetaRelation(pMetaRelation, isSelfReferentialChild))
        return;
      MetaRelationProperty metaRelationProperty = new MetaRelationProperty();
      metaRelationProperty.RelationId = pMetaRelation.RelationId;
      metaRelationProperty.IncludeInGeneratedCode = true;

      MetaEntity parentEntity = pMetaRelation.ParentEntity;
      MetaEntity childEntity = pMetaRelation.ChildEntity;
      metaRelationProperty.IsSelfReferentialChild = isSelfReferentialChild;
      if (Root != null) {
        // The root sets the verification options on the new property before it is added to the
        // list.
        Root.MarkRelationPropertyWithVerificationOptions(metaRelationProperty);
      }
      MetaRelationProperties.Add(metaRelationProperty);
    }

    public void RemoveMetaRelationProperties(MetaRelation pMetaRelation) {
      MetaRelationProperties.RemoveMetaRelation(pMetaRelation);
    } 

    public bool ReferencesMetaRelation(MetaRelation pMetaRelation) {
      foreach (MetaRelationProperty metaRelationProperty in MetaRelationProperties) {
        // Matches by relation id; each relation property needs a resolvable MetaRelation, which
        // Fixup ensures by removing those that do not resolve.
        if (metaRelationProperty.MetaRelation.RelationId == pMetaRelation.RelationId)
          return true;
      }
      return false;
    }

    #endregion

    #region internal helper methods 

    // will be used by internal client representation..but not serialized!
    internal string CalculatedPluralClassName {
      get {
        // Asks GrammarString for the form of ClassName used with a count of 2.
        return GrammarString.Format("{plural({0},{1})}", ClassName , 2);
      }
    }

    /// <summary>
    /// Returns the list of properties on this entity that conflict with the properties of the base class
    /// if the current entity where to inherit from that base class.  This method is slow, because it
    /// attempts to match every field on the base class with every field on the current entity.
    /// Call it only once per base class.
    /// </summary>
    internal List<MetaProperty> GetMissingBaseClassProperties(MetaEntity pBaseEntity) {
      List<MetaProperty> missing = new List<MetaProperty>();
      // A null base gives an empty list. Excluded base properties are skipped, so they never count
      // as missing.
      if (pBaseEntity == null)
        return missing;
      foreach (MetaProperty metaBaseProperty in pBaseEntity.MetaProperties) {
        if (!metaBaseProperty.IsIncluded)
          continue;
        if (!this.CanInheritProperty(metaBaseProperty))
          missing.Add(metaBaseProperty);
      }

      return missing;
    }

    private void RemoveUnusedRelationProperties() {
      // The loop enumerates an IterIsolate wrapper rather than the list itself, because it removes
      // items from the list as it goes.
      foreach (MetaRelationProperty metaRelProperty in new IterIsolate(MetaRelationProperties)) {
        if (metaRelProperty.MetaRelation == null) { // not registered
          MetaRelationProperties.Remove(metaRelProperty);
        }
      }
    }

    private void UpdatePropertiesFile(string pXmlFileName) {
      XmlDocument xDoc = XmlFns.ReadXmlFile(pXmlFileName);

      foreach (MetaProperty metaProperty in MetaProperties) {

        // Finds a property element with a matching name anywhere in the document, creates one
        // under the root element if there is none, sets its displayName, and writes the whole file
        // back.
        string xPath = string.Format("//property[@name=\"{0}\"]", metaProperty.Name);
        XmlElement xElt = (XmlElement)xDoc.SelectSingleNode(xPath);
        if (xElt == null) {
          xElt = xDoc.CreateElement("property");
          xElt.SetAttribute("name", metaProperty.Name);
          xDoc.DocumentElement.AppendChild(xElt);
        }
        xElt.SetAttribute("displayName", metaProperty.DisplayName);
      }
      XmlFns.WriteXmlFile(pXmlFileName, xDoc);
    }

    public void DoKeyFixup(MetaProperty pMetaProperty, bool pAddKey) {
      
      // The dependent entities come from the web method, so this entity must have one; the list is
      // taken before any key change.
      List<MetaEntity> children = this.MetaWebMethod.GetDependentEntities(false);

      if (pAddKey) {
        MetaProperty metaPropertyTest = FindAutoGeneratedPrimaryKey();
        if (metaPropertyTest != null && metaPropertyTest.PropertyId != pMetaProperty.PropertyId) {
          RemoveChildRelationsForProperty(metaPropertyTest, children);
          MetaProperties.Remove(metaPropertyTest);
          Root.DeregisterId(metaPropertyTest.PropertyId);
        }
        AddChildRelationsForProperty(pMetaProperty, children);
        pMetaProperty.IsPrimaryKeyColumn = true;
        pMetaProperty.AllowNull = false;
      } else {
        RemoveChildRelationsForProperty(pMetaProperty, children);
        // Removing a key drops its child links. A generated key that is not a foreign key is
        // deleted outright; any other property only loses its key flag.
        if (pMetaProperty.IsGeneratedKey && !pMetaProperty.IsGeneratedForeignKey) {
          MetaProperties.Remove(pMetaProperty);
          Root.DeregisterId(pMetaProperty.PropertyId);
        } else {
          pMetaProperty.IsPrimaryKeyColumn = false;
        }
      }
      // The data source is flagged for IgnoreSchemaUpdateSetting whichever branch ran.
      this.MetaDataSource.IgnoreSchemaUpdateSetting = true;
    }

    private MetaProperty FindAutoGeneratedPrimaryKey() {
      MetaProperty primaryKeyProperty = null;
      // Returns the first match in list order, or null when there is none.
      foreach (MetaProperty metaPropertyTest in MetaProperties) {
        if (metaPropertyTest.IsGeneratedKey && metaPropertyTest.IsPrimaryKeyColumn &&
          !metaPropertyTest.IsGeneratedForeignKey) {
            primaryKeyProperty = metaPropertyTest;
            break;
        }
      }
      return primaryKeyProperty;
    }

    private void RemoveChildRelationsForProperty(MetaProperty pParentProperty, List<MetaEntity> pChildren) {
      foreach (MetaEntity childEntity in pChildren) {
        // A relation to each child must exist. The break right after Remove ends the loop before
        // enumeration resumes, so at most one pair is removed per child, and the child property is
        // deleted only when it was generated.
        MetaRelation metaRelation = GetRelationToChild(childEntity.ClassId);
        foreach (MetaPropertyPair property in metaRelation.ColumnPairs) {
          if (property.ParentPropertyId == pParentProperty.PropertyId) {
            metaRelation.ColumnPairs.Remove(property);
            if (property.ChildProperty != null && property.ChildProperty.IsGeneratedKey) {
              childEntity.MetaProperties.Remove(property.ChildProperty);
              Root.DeregisterId(property.ChildPropertyId);
            }
            break;
          }
        }
      }
    }

    public void AddChildRelationsForProperty(MetaProperty pParentProperty, List<MetaEntity> pChildren) {
      MetaProperty metaPropertyChild;
      MetaRelation metaRelation;
      foreach (MetaEntity childEntity in pChildren) {
        metaRelation = GetRelationToChild(childEntity.ClassId);
        // When no relation to the child exists, a new one-to-many relation from this entity is
        // created and added to the root.
        if (metaRelation == null) {
          metaRelation = new MetaRelation();
          metaRelation.ParentClassId = ClassId;
          metaRelation.ChildClassId = childEntity.ClassId;
          metaRelation.Cardinality = RelationCardinality.OneToMany;
          metaRelation.AutoUpdateName = true;
          Root.MetaRelations.Add(metaRelation);
        }
        // The child column is matched by database column name; when the child has none, a
        // generated copy of the parent property is added to the child.
        metaPropertyChild = childEntity.MetaProperties.GetByRdbColumnName(pParentProperty.RdbColumnName);
        if (metaPropertyChild == null)
          metaPropertyChild = childEntity.AddGeneratedProperty(pParentProperty);
        MetaPropertyPair newPair = new MetaPropertyPair(pParentProperty, metaPropertyChild);
        if (!metaRelation.ColumnPairs.Contains(newPair))
          metaRelation.ColumnPairs.Add(newPair);
      }
    }

    public MetaRelation GetRelationToChild(int pChildClassId) {
      List<MetaRelation> relations = Root.GetAssociatedRelations(this);
      foreach (MetaRelation relation in relations) {
        // Returns the first associated relation whose child id matches, or null.
        if (relation.ChildClassId == pChildClassId)
          return relation;
      }
      return null;
    }

    public MetaRelation GetRelationToNamedChild(string pSourceName) {
      List<MetaRelation> relations = Root.GetAssociatedRelations(this);
      foreach (MetaRelation relation in relations) {
        // Matches on the child's SourceName, which is a table, procedure or response type name,
        // and returns null when there is no match.
        if (relation.ChildEntity.SourceName == pSourceName)
          return relation;
      }
      return null;
    }

    private MetaProperty AddGeneratedProperty(MetaProperty pParentProperty) {
      MetaProperty mp = new MetaProperty();
      mp.RdbColumnName = pParentProperty.RdbColumnName;
      mp.Name = pParentProperty.Name;
      mp.DisplayName = pParentProperty.DisplayName;
      mp.AccessType = AccessType.Public;
      mp.DataTypeName = pParentProperty.DataTypeName;
      // The generated copy takes the parent's column, name, display name, type and length, but is
      // always public, nullable and included. IsGeneratedKey lets later key removal delete it.
      mp.AllowNull = true;
      mp.IsIncluded = true;
      mp.MaxLength = pParentProperty.MaxLength;
      mp.IsGeneratedKey = true;
      MetaProperties.Add(mp);
      return mp;
    }

    private static void AddFileNameIfExists(IList pList, string pFileName) {
      // Only paths that exist on disk are added.
      if (File.Exists(pFileName))
        pList.Add(pFileName);
    }

    #endregion
    #endregion

    #region onEvents
    protected virtual void OnClassNameChanged(PropertyValueChangedEventArgs pArgs) {
      // The events are static, so the entity is passed as the sender for listeners to tell
      // instances apart.
      if (ClassNameChanged != null)
        ClassNameChanged.Invoke(this, pArgs);
    }

    protected virtual void OnPropertyNamesChanged(EventArgs pArgs) {
      if (PropertyNamesChanged != null)
        PropertyNamesChanged.Invoke(this, pArgs);
    }

    protected virtual void OnEntityRelationsChanged(EventArgs pArgs) {
      if (EntityRelationsChanged != null)
        EntityRelationsChanged.Invoke(this, pArgs);
    }

    protected virtual void OnSubclassesChanged(EventArgs pArgs) {
      if (SubclassesChanged != null)
        SubclassesChanged.Invoke(this, pArgs);
    }

    protected void OnEntityMessageSet(string pMessage, MessageStatus pStatus) {
      if (EntityMessageSet != null)
        EntityMessageSet.Invoke(this, new MessageEventArgs(pMessage, pStatus));
    }
    #endregion


    /// <summary>
    /// Not serialized, because Modified is XmlIgnore; a loaded entity starts unmodified.
    /// </summary>
    private bool mModified;
    private bool mIsValidated;
    private int mClassId;
    private int mDataSourceId;
    private bool mIsAbstract;
    private int mBaseClassId;
    private bool mUseGenerics;
    private bool mAutoPropertyNaming;
    private bool mIsEnumEntity;
    private bool mHasExplicitPrimaryKey;
    private DateTime mModTs;
    private string mOldClassName;
    private string mDbConnectionString = String.Empty;  // not serialized
    private string mBaseRowClassName = String.Empty;
    private string mBaseTableClassName = String.Empty;
    private string mDisplayNameExpression = String.Empty;
    /// <summary>
    /// XML text of the entity from its first Fixup, restored by DeserializeBackupEntity.
    /// </summary>
    private string mBackupEntity;
    private Exception mException;
    private string mErrorMessage;
    /// <summary>
    /// Cache behind PluralClassName; null or empty means recalculate on the next read.
    /// </summary>
    private string mPluralClassName;

    private WebEnabledOption mWebEnabled;
    private ColumnSelectionOption mColumnSelectionOption;
    private MetaTable mMetaTable;
    private MetaProcedure mMetaProcedure;
    private MetaWebMethod mMetaWebMethod;
    private MetaPropertyList mMetaProperties;
    private MetaRelationPropertyList mMetaRelationProperties;
    private MetaParameterList mMetaParameters;
    private MetaEnumList mMetaEnums;

  }
} 
