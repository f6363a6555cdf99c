using System;
using System.Xml.Serialization;
using FensaFen.Persistence;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// A column property of a mapped class: its source column, .NET type, nullability, key flags and
  /// generation options. A property of a subclass may inherit from the same-named property of its
  /// base class (<see cref="InheritedPropertyId"/>); its name, access and read-only state then
  /// follow the base property.
  /// </summary>
  public class MetaProperty : MetaBase {
    /// <summary>Raised before a change to a property that subclasses inherit; a handler may cancel it.</summary>
    public static event EventHandler<PropertyValueChangingEventArgs> InheritedValueChanging;
    /// <summary>Raised when a property has a message for the user.</summary>
    public static event EventHandler<MessageEventArgs> PropertyMessageSet;

    /// <summary>
    /// -1 marks a property that Register has not yet given an id. New properties are included and
    /// public.
    /// </summary>
    public MetaProperty() {
      mPropertyId = -1;
      mAccessType = AccessType.Public;
      mIsIncluded = true;
    }

    public override void Register(OrmRoot pRoot) {
      base.Register(pRoot);
      // PropertyId takes whatever RegisterId returns, so the id can change on registration.
      if (pRoot != null) PropertyId = pRoot.RegisterId(PropertyId, this);
    }

    [XmlAttribute(AttributeName = "propertyId")]
    public int PropertyId {
      get { return mPropertyId; }
      set { mPropertyId = value; }
    }

    [XmlAttribute(AttributeName = "name")]
    public string Name {
      // An inherited property reports its base's name. The local UniqueName is kept but not shown.
      get { return IsInherited ? InheritedProperty.Name : UniqueName; }
      set {
        // Rejected through PropertyMessageSet rather than an exception, and the value is dropped.
        if (IsInherited) {
          OnPropertyMessageSet("This property is inherited and cannot be modified except on the base class", MessageStatus.Warning);
          return;
        }
        // The comparison is case-sensitive, so a change of case alone still goes through.
        if (UniqueName == value) return;
        // A handler can cancel the change before anything is modified.
        if (!OnInheritedValueChanging("Name", value, UniqueName)) return;
        // Null is taken as empty. GetUniqueName may alter the value to keep names unique in the
        // class, so Name can read back differently from what was set.
        UniqueName = GetUniqueName(value ?? string.Empty);
        MarkModified();
        UpdateSubclasses();
      }
    }

    [XmlAttribute(AttributeName = "rdbColumnName")]
    public string RdbColumnName {
      get { return mRdbColumnName; }
      set { mRdbColumnName = value; }
    }

    [XmlAttribute(AttributeName = "displayName")]
    public string DisplayName {
      // An empty display name falls back to Name, so setting "" reverts to the name.
      get { return String.IsNullOrEmpty(mDisplayName) ? Name : mDisplayName; }
      set {
        if (mDisplayName == value) return;
        mDisplayName = value;
        MarkModified();
      }
    }

    /// <summary>The .NET type of the property; the source type until set otherwise.</summary>
    [XmlAttribute(AttributeName = "dataType")]
    public string DataTypeName {
      // A null or empty type reverts to the source type.
      get { return String.IsNullOrEmpty(mDataTypeName) ? SourceDataTypeName : mDataTypeName; }
      set {
        if (mDataTypeName == value) return;
        mDataTypeName = value;
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "sourceDataType")]
    public string SourceDataTypeName {
      // Null reads as empty. The source values are set without MarkModified.
      get { return mSourceDataTypeName ?? string.Empty; }
      set { mSourceDataTypeName = value; }
    }

    /// <summary>Whether the property takes null; the source column's nullability until set otherwise.</summary>
    [XmlAttribute(AttributeName = "allowNull")]
    public bool AllowNull {
      // A null override means the source nullability applies. Setting a value equal to the source
      // still stores it, pinning it against later source changes.
      get { return mAllowNull ?? SourceAllowNull; }
      set {
        if (mAllowNull == value) return;
        mAllowNull = value;
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "sourceAllowNull")]
    public bool SourceAllowNull {
      get { return mSourceAllowNull; }
      set { mSourceAllowNull = value; }
    }

    [XmlAttribute(AttributeName = "isValueType")]
    public bool IsValueType {
      get { return mIsValueType; }
      set { mIsValueType = value; }
    }

    [XmlAttribute(AttributeName = "isAutoIncrementing")]
    public bool IsAutoIncrementing {
      get { return mIsAutoIncrementing; }
      set { mIsAutoIncrementing = value; }
    }

    [XmlAttribute(AttributeName = "maxLength")]
    public int MaxLength {
      get { return mMaxLength; }
      set { mMaxLength = value; }
    }

    [XmlAttribute(AttributeName = "isPrimaryKey")]
    public bool IsPrimaryKeyColumn {
      get { return mIsPrimaryKeyColumn; }
      set {
        if (mIsPrimaryKeyColumn == value) return;
        mIsPrimaryKeyColumn = value;
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "isExplicitPrimaryKey")]
    public bool IsExplicitPrimaryKeyColumn {
      get { return mIsExplicitPrimaryKeyColumn; }
      set { mIsExplicitPrimaryKeyColumn = value; }
    }

    /// <summary>A key column the mapper added (not read from the source), e.g. a foreign key copied from a parent.</summary>
    [XmlAttribute(AttributeName = "isGeneratedKey")]
    public bool IsGeneratedKey {
      get { return mIsGeneratedKey; }
      set { mIsGeneratedKey = value; }
    }

    /// <summary>A generated key that is the child column of a relation of the model.</summary>
    [XmlIgnore]
    public bool IsGeneratedForeignKey {
      get {
        // Only generated keys can qualify. Every read scans all relations and their column pairs.
        if (!IsGeneratedKey || Root == null) return false;
        foreach (MetaRelation lMetaRelation in Root.MetaRelations) {
          foreach (MetaPropertyPair lPair in lMetaRelation.ColumnPairs) {
            if (lPair.ChildPropertyId == PropertyId) return true;
          }
        }
        return false;
      }
    }

    [XmlAttribute(AttributeName = "isIncluded")]
    public bool IsIncluded {
      get { return mIsIncluded; }
      set {
        if (mIsIncluded == value) return;
        // The change can be cancelled. Excluding the property ends the inheritance of subclass
        // properties in UpdateSubclasses.
        if (!OnInheritedValueChanging("IsIncluded", value, mIsIncluded)) return;
        mIsIncluded = value;
        MarkModified();
        UpdateSubclasses();
      }
    }

    [XmlAttribute(AttributeName = "readonly")]
    public bool Readonly {
      // While inherited, the base value is shown. The setter still writes the local value, which
      // applies again if the inheritance ends.
      get { return IsInherited ? InheritedProperty.Readonly : mReadonly; }
      set {
        if (mReadonly == value) return;
        mReadonly = value;
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "access")]
    public AccessType AccessType {
      // Same rule as Readonly: the local access applies only while not inherited.
      get { return IsInherited ? InheritedProperty.AccessType : mAccessType; }
      set {
        if (mAccessType == value) return;
        mAccessType = value;
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "defaultValue")]
    public string DefaultValue {
      get { return mDefaultValue; }
      set {
        if (mDefaultValue == value) return;
        mDefaultValue = value;
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "sourceAccessType")]
    public DataSourceAccessType SourceAccessType {
      get { return mSourceAccessType; }
      set {
        if (mSourceAccessType == value) return;
        mSourceAccessType = value;
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "sqlInsertValue")]
    public string SqlInsertValue {
      get { return mSqlInsertValue; }
      set {
        if (mSqlInsertValue == value) return;
        mSqlInsertValue = value;
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "sqlUpdateValue")]
    public string SqlUpdateValue {
      get { return mSqlUpdateValue; }
      set {
        if (mSqlUpdateValue == value) return;
        mSqlUpdateValue = value;
        MarkModified();
      }
    }

    #region Inheritance

    /// <summary>Id of the base-class property this one inherits from; 0 when it inherits from none.</summary>
    [XmlAttribute(AttributeName = "inheritedPropertyId")]
    public int InheritedPropertyId {
      get { return mInheritedPropertyId; }
      set {
        if (mInheritedPropertyId == value) return;
        mInheritedPropertyId = value;
        MarkModified();
      }
    }

    [XmlIgnore]
    public MetaProperty InheritedProperty {
      get {
        // Null when the id is 0, when there is no root, or when the id no longer resolves. In
        // those cases IsInherited can be false while IsInheritedFrom is true.
        if (mInheritedPropertyId == 0 || Root == null) return null;
        return Root.GetMetaPropertyById(mInheritedPropertyId);
      }
    }

    [XmlIgnore]
    public bool IsInherited {
      get { return InheritedProperty != null; }
    }

    /// <summary>Whether this property takes its values from a property of a base class.</summary>
    [XmlIgnore]
    public bool IsInheritedFrom {
      // Tests only the stored id, unlike IsInherited.
      get { return mInheritedPropertyId != 0; }
    }

    /// <summary>A property can inherit from a base-class property of the same name and data type.</summary>
    public bool CanInheritFrom(MetaProperty pBaseProperty) {
      // Compares this property's own UniqueName, not the Name that inheritance may supply. Name
      // and type are compared ignoring case.
      if (pBaseProperty == null || pBaseProperty == this) return false;
      return String.Equals(UniqueName, pBaseProperty.Name, StringComparison.OrdinalIgnoreCase)
        && String.Equals(DataTypeName, pBaseProperty.DataTypeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The class the property belongs to.</summary>
    [XmlIgnore]
    public MetaEntity ParentEntity {
      // Parent is the property collection and its parent the entity. The cast throws if that
      // grandparent is not a MetaEntity.
      get { return Parent == null ? null : (MetaEntity)Parent.Parent; }
    }

    #endregion

    #region Verification and web publishing

    [XmlAttribute(AttributeName = "enableDefaultVerification")]
    public bool EnableDefaultVerification {
      get { return mEnableDefaultVerification; }
      set { mEnableDefaultVerification = value; }
    }

    [XmlAttribute(AttributeName = "generateVerificationAttributes")]
    public bool GenerateVerificationAttributes {
      get { return mGenerateVerificationAttributes; }
      set { mGenerateVerificationAttributes = value; }
    }

    [XmlAttribute(AttributeName = "setterGenerationOption")]
    public SetterGenerationOption SetterGenerationOption {
      get { return mSetterGenerationOption; }
      set {
        if (mSetterGenerationOption == value) return;
        mSetterGenerationOption = value;
        MarkModified();
      }
    }

    /// <summary>Default defers to the root's option; Both matches either side.</summary>
    [XmlAttribute(AttributeName = "generateBeforeSet")]
    public bool GenerateBeforeSet {
      // The setter discards its value: the attribute is output only, derived from
      // SetterGenerationOption and the root.
      get { return DetermineBeforeOrAfterSet(SetterGenerationOption.BeforeSetValue); }
      set { }
    }

    [XmlAttribute(AttributeName = "generateAfterSet")]
    public bool GenerateAfterSet {
      get { return DetermineBeforeOrAfterSet(SetterGenerationOption.AfterSetValue); }
      set { }
    }

    private bool DetermineBeforeOrAfterSet(SetterGenerationOption pOption) {
      SetterGenerationOption lOption = SetterGenerationOption;
      // Default defers to the root's option. Without a root, both flags are false.
      if (lOption == SetterGenerationOption.Default) {
        if (Root == null) return false;
        lOption = Root.SetterGenerationOption;
      }
      // Example: with the option Both and verification on, both flags are true. With verification
      // off, both are false whatever the option.
      return EnableDefaultVerification && (lOption == SetterGenerationOption.Both || lOption == pOption);
    }

    [XmlAttribute(AttributeName = "webEnabled")]
    public WebServiceVisibility WebEnabled {
      get { return mWebEnabled; }
      set {
        if (mWebEnabled == value) return;
        mWebEnabled = value;
        MarkModified();
      }
    }

    [XmlIgnore]
    public bool WebEnabledBool {
      get { return WebEnabled == WebServiceVisibility.Visible; }
      // false sets None. Any value other than Visible reads as false.
      set { WebEnabled = value ? WebServiceVisibility.Visible : WebServiceVisibility.None; }
    }

    /// <summary>
    /// Called by the class when its own publishing changes: a class that is not published hides
    /// the property; a published class shows it unless it was hidden before.
    /// </summary>
    public void SetWebEnabled(WebServiceVisibility pFlag) {
      // Sets the field directly, without MarkModified or any event.
      if (pFlag == WebServiceVisibility.NotWebEnabled) {
        mWebEnabled = WebServiceVisibility.None;
      } else if (pFlag == WebServiceVisibility.Enabled && mWebEnabled == WebServiceVisibility.None) {
        mWebEnabled = WebServiceVisibility.Visible;
      } else {
        mWebEnabled = pFlag;
      }
    }

    #endregion

    /// <summary>Renames the property after its source column, in PascalCase.</summary>
    public void ForcePropertyRename() {
      // Does nothing for an inherited property or one with no column.
      if (IsInherited || String.IsNullOrEmpty(RdbColumnName)) return;
      string lName = StringFns.PropertyNameToDisplayName(RdbColumnName).Replace(" ", string.Empty);
      // Bypasses the Name setter, so no event fires, subclasses are not updated and nothing is
      // marked modified.
      UniqueName = GetUniqueName(lName);
    }

    /// <summary>Sets up a pasted copy as a new property of the class it is pasted into.</summary>
    public void InitializePastedProperty() {
      // -1 lets Register give the copy a new id. Inheritance and key flags are cleared because
      // they belonged to the source class.
      PropertyId = -1;
      mInheritedPropertyId = 0;
      mIsGeneratedKey = false;
      mIsPrimaryKeyColumn = false;
    }

    #region Non-public

    private bool OnInheritedValueChanging(string pPropertyName, object pNewValue, object pOldValue) {
      // With no handler, the change is always allowed.
      if (InheritedValueChanging == null) return true;
      MetaEntity lEntity = ParentEntity;
      // The event fires only when there is an entity and a root, modification is not suppressed,
      // and subclasses exist.
      if (lEntity == null || Root == null || Root.ModificationSuppressed) return true;
      if (lEntity.GetSubclassEntities(false).Count == 0) return true;
      PropertyValueChangingEventArgs lArgs = new PropertyValueChangingEventArgs(pPropertyName, pNewValue, pOldValue);
      InheritedValueChanging(this, lArgs);
      return !lArgs.Cancel;
    }

    private void UpdateSubclasses() {
      MetaEntity lEntity = ParentEntity;
      if (lEntity == null || Root == null || Root.ModificationSuppressed) return;
      foreach (MetaEntity lSubclass in lEntity.GetSubclassEntities(false)) {
        foreach (MetaProperty lSubProperty in lSubclass.MetaProperties) {
          // Subclass properties are matched by id, not by name.
          if (lSubProperty.InheritedPropertyId == PropertyId) {
            // When the base property is excluded, the subclass property stops inheriting.
            // Otherwise the subclass is only marked modified.
            if (!IsIncluded) lSubProperty.InheritedPropertyId = 0;
            lSubclass.Modified = true;
          }
        }
      }
    }

    private void OnPropertyMessageSet(string pMessage, MessageStatus pStatus) {
      if (PropertyMessageSet != null) PropertyMessageSet(this, new MessageEventArgs(pMessage, pStatus));
    }

    public override void MarkModified() {
      MetaEntity lEntity = ParentEntity;
      // Flags the owning class. The base marker is used only when the property has no entity.
      if (lEntity != null) lEntity.Modified = true;
      else base.MarkModified();
    }

    protected override bool NameExists(string pName) {
      // Names are unique among the properties of the class, relation properties included.
      if (base.NameExists(pName)) return true;
      MetaEntity lEntity = ParentEntity;
      if (lEntity == null) return false;
      foreach (MetaRelationProperty lRelationProperty in lEntity.MetaRelationProperties) {
        // Compared ignoring case.
        if (String.Compare(lRelationProperty.UniqueName, pName, true) == 0) return true;
      }
      return false;
    }

    private int mPropertyId;
    private string mRdbColumnName;
    private string mDisplayName;
    private string mDataTypeName;
    private string mSourceDataTypeName;
    private bool? mAllowNull;
    private bool mSourceAllowNull;
    private bool mIsValueType;
    private bool mIsAutoIncrementing;
    private int mMaxLength;
    private bool mIsPrimaryKeyColumn;
    private bool mIsExplicitPrimaryKeyColumn;
    private bool mIsGeneratedKey;
    private bool mIsIncluded;
    private bool mReadonly;
    private AccessType mAccessType;
    private string mDefaultValue;
    private DataSourceAccessType mSourceAccessType;
    private string mSqlInsertValue;
    private string mSqlUpdateValue;
    private int mInheritedPropertyId;
    private bool mEnableDefaultVerification;
    private bool mGenerateVerificationAttributes;
    /// <summary>
    /// Default defers to the root's option in DetermineBeforeOrAfterSet.
    /// </summary>
    private SetterGenerationOption mSetterGenerationOption = SetterGenerationOption.Default;
    private WebServiceVisibility mWebEnabled;
    #endregion
  }
}
