using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FensaFen.Core;
using FensaFen.Validation;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace FensaFen.EntityModel {
  [DataContract]
  public abstract class ComplexObject : IStructuralObject, INotifyVerifierResults, INotifyDataErrorInfo, IDataErrorInfo {

    protected ComplexObject() {
      var metadata = EntityMetadataStore.Instance.GetEntityMetadata(this.GetType());
      _currentValues = metadata.DefaultValues.Select((v, i) =>
        v is ComplexObject ? Create(this, metadata.DataProperties[i]) : v
      ).ToArray();
    }

    internal static ComplexObject Create(IStructuralObject parent, DataEntityProperty parentProperty) {
      ComplexObject co = (ComplexObject)
        Activator.CreateInstance(parentProperty.DataType);
      co.Parent = parent;
      co.ParentProperty = parentProperty;
      return co;
    }

    [Display(AutoGenerateField = false)]
    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Appears to the MVVM folks this property should be viewed as a method rather than a property on the ViewModel.")]
    public virtual ComplexAspect ComplexAspect {
      get {
        if (_complexAspect == null)
          _complexAspect = new ComplexAspect(this);
        return _complexAspect;
      }
    }

    internal IStructuralObject Parent {
      get { return _parent; }
      set { _parent = value; }
    }

    internal DataEntityProperty ParentProperty {
      get { return _parentProperty; }
      set { _parentProperty = value; }
    }

    internal Entity ParentEntity {
      get {
        if (Parent == null) return null;
        Entity parentEntity = Parent as Entity;
        if (parentEntity != null) return parentEntity;
        return ((ComplexObject)Parent).ParentEntity;
      }
    }

    internal DataEntityProperty ParentEntityProperty {
      get {
        if (Parent == null) return null;
        ComplexObject parent = Parent as ComplexObject;
        if (parent == null)
          return this.ParentProperty;
        return parent.ParentEntityProperty;
      }
    }

    internal VerifierEngine VerifierEngine {
      get {
        if (this.EntityManager == null) return null;
        return this.EntityManager.VerifierEngine;
      }
    }

    internal EntityManager EntityManager {
      get {
        if (this.ParentEntity == null) return null;
        return this.ParentEntity.EntityManager;
      }
    }

    internal EntityMetadata EntityMetadata {
      get {
        if (_entityMetadata == null)
          _entityMetadata = EntityMetadataStore.Instance.GetEntityMetadata(this.GetType());
        return _entityMetadata;
      }
    }

    #region Clone

    internal virtual ComplexObject CloneAndAttachToParent(IStructuralObject parent, DataEntityProperty parentProperty) {
      ComplexObject co = (ComplexObject)this.MemberwiseClone();
      if (_currentValues != null) {
        var metadata = EntityMetadataStore.Instance.GetEntityMetadata(this.GetType());
        co._currentValues = _currentValues.Select((v, i) =>
          v is ComplexObject ? ((ComplexObject)v).CloneAndAttachToParent(co, metadata.DataProperties[i]) : v
        ).ToArray();
      }
      co._parent = parent;
      if (parentProperty != null)
        co._parentProperty = parentProperty;
      else
        co._parentProperty = _parentProperty;
      return co;
    }

    #endregion

    #region Property Access Methods

    internal DataEntityProperty GetDataProperty(string propertyName) {
      DataEntityProperty prop = this.EntityMetadata.DataProperties.FirstOrDefault((p => p.Name.Equals(propertyName)));
      if (prop == null) {
        string msg = string.Format("Property: '{0}' does not exist on type: '{1}'", propertyName, this.GetType().Name);
        throw new ArgumentException(msg);
      }
      return prop;
    }

    #endregion

    #region IStructuralObject Implementation

    SerializationContext IStructuralObject.SerializationContext {
      get { return SerializationContext; }
    }

    EntityGroup IStructuralObject.EntityGroup {
      get {
        if (this.ParentEntity != null)
          return this.ParentEntity.EntityGroup;
        return EntityGroup.Null;
      }
    }

    object IStructuralObject.GetValueRaw(DataEntityProperty property, EntityVersion version) {
      return this.GetValueRaw(property, version);
    }

    bool IStructuralObject.ValidatePropertyBeforeSet(EntityProperty property, object newValue) {
      return this.ValidatePropertyBeforeSet(property, newValue);
    }

    void IStructuralObject.ValidatePropertyAfterSet(EntityProperty property, object newValue) {
      ValidatePropertyAfterSet(property, newValue);
    }

    void IStructuralObject.SetValueWithChangeNotification(DataEntityProperty property, object newValue) {
      SetValueWithChangeNotification(property, newValue);
    }

    void IStructuralObject.SetValueRaw(DataEntityProperty property, object newValue) {
      SetValueRaw(property, newValue);
    }

    #endregion

    #region LOV: INotifyVerifierResults Implementation

    void INotifyVerifierResults.HandleVerifierResults(
        IEnumerable<VerifierResult> verifierResults, VerifierExecutionModes executionMode) {
      if (!verifierResults.Any()) return;
      ((INotifyVerifierResults)this.ParentEntity).HandleVerifierResults(verifierResults, executionMode);
      this.OnErrorsChanged();
    }

    IEnumerable INotifyVerifierResults.GetVerifiableChildren() {
      return this.ComplexAspect.EntityMetadata.ComplexTypeProperties
        .Select(dep => dep.GetValue(this));
    }

    IEnumerable<string> INotifyVerifierResults.GetPropertyNames(VerifierResult verifierResult) {
      return ((INotifyVerifierResults)this.ParentEntity).GetPropertyNames(verifierResult);
    }
    #endregion

    #region LOV: INotifyDataErrorInfo Implementation

    bool INotifyDataErrorInfo.HasErrors {
      get { return ValidationErrors.Any(); }
    }

    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged {
      add { _errorsChangedHandler += value; }
      remove { _errorsChangedHandler -= value; }
    }

    [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Warning only occurs in the Silverlight project")]
    IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName) {
      if (!ValidationErrors.Any()) return VerifierResult.EmptyResults;
      List<VerifierResult> vrs;
      if (string.IsNullOrEmpty(propertyName)) {
        vrs = ValidationErrors.Where(vr => !vr.Verifier.TriggerLinks.Any()).ToList();
      } else if (propertyName.Equals(EntityWrapper.AllErrors)) {
        vrs = ValidationErrors.ToList();
      } else {
        vrs = ValidationErrors.Where(vr => GetLocalPropertyNames(vr).Contains(propertyName)).ToList();
      }

      return vrs;
    }

    #endregion

    #region LOV: Validation Methods

    internal string PropertyPathPrefix {
      get {
        if (_propertyPathPrefix == null)
          _propertyPathPrefix = GetPropertyPathPrefix();
        return _propertyPathPrefix;
      }
    }

    internal List<VerifierResult> ValidationErrors {
      get {
        if (_validationErrors == null)
          _validationErrors = new List<VerifierResult>();
        return _validationErrors;
      }
    }

    #region INotifyVerifierResults members

    #region INotifyDataErrorInfo Events

    // An event raised when an error is added to or removed from the internal validation error collection.
    // It is called whenever a call to GetErrors would change. It is also raised when the validation errors
    // on the parent entity are changed.
    // This event, as well as GetErrors and HasErrors, are all part of the INotifyDataErrorInfo interface.
    private event EventHandler<DataErrorsChangedEventArgs> _errorsChangedHandler;

    internal void OnErrorsChanged() {
      var formerVerifierResults = ValidationErrors.ToList();
      ValidationErrors.Clear();

      // Any validation errors directly related to this property.
      var verifierResults = ParentEntity.ValidationErrors.Where(vr => vr.PropertyNames.Any(pn => pn.StartsWith(PropertyPathPrefix)));
      ValidationErrors.AddRange(verifierResults);

      OnErrorsChanged(formerVerifierResults.Concat(ValidationErrors).Distinct());
    }

    private void OnErrorsChanged(IEnumerable<VerifierResult> verifierResults) {
      verifierResults.SelectMany(vr => GetLocalPropertyNames(vr)).Distinct()
      .ForEach(pn => {
        OnErrorsChanged(pn);
      });
    }

    private bool _inErrorsChanged = false;

    private void OnErrorsChanged(string propertyName) {
      if (_inErrorsChanged) return;
      _inErrorsChanged = true;
      try {
        var errorsChanged = _errorsChangedHandler;
        if (errorsChanged != null)
          errorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
      } finally {
        _inErrorsChanged = false;
      }
    }

    private IEnumerable<string> GetLocalPropertyNames(VerifierResult vr) {
      return vr.PropertyNames.Select(pn => pn.Replace(this.PropertyPathPrefix, ""));
    }

    private string GetPropertyPathPrefix() {
      string currentName = this.ParentProperty.Name;
      ComplexObject coParent = this.Parent as ComplexObject;
      if (coParent == null) return currentName + ".";
      string parentPathPrefix = coParent.PropertyPathPrefix;
      return parentPathPrefix + currentName + ".";
    }

    #endregion

    #endregion


    #endregion

    #region LOV: IDataErrorInfo Implementation

    string IDataErrorInfo.Error {
      get {
        if (!((INotifyDataErrorInfo)this).HasErrors) return "";
        return "One or more of the properties have validation errors!";
      }
    }

    string IDataErrorInfo.this[string columnName] {
      get {
        var valErrorList = ((INotifyDataErrorInfo)this).GetErrors(columnName);
        if (valErrorList != null)
          return valErrorList.OfType<VerifierResult>().Select(vr => vr.Message).ToAggregateString("\n");
        else
          return "";
      }
    }

    #endregion

    #region LOV: Property Versioning and Change Tracking

    protected internal object GetValueRaw(DataEntityProperty property, EntityVersion version) {
      property = property.GetMatchingProperty(this.EntityMetadata);
      if (version == EntityVersion.Default)
        version = ParentEntity == null ? EntityVersion.Current : ParentEntity.EntityVersion;
      object val;
      if (version == EntityVersion.Current) {
        val = CurrentValues[property.Ordinal];
      } else if (version == EntityVersion.Original) {
        val = GetOriginalValue(property);
      } else if (version == EntityVersion.Proposed) {
        val = CurrentValues[property.Ordinal];
      } else {
        throw new ArgumentException("Invalid entity version");
      }
      if (property.IsComplexType) {
        var co = (ComplexObject)val;
        if (co == null) {
          co = ComplexObject.Create(this, property);
          CurrentValues[property.Ordinal] = co;
          return co;
        } else if (co.Parent == null || co.Parent != this) {
          co.Parent = this;
          co.ParentProperty = property;
        }
        return co;
      } else {
        return val;
      }
    }

    #region Validation methods

    protected internal virtual bool ValidatePropertyBeforeSet(EntityProperty property, object newValue) {
      var vrc = this.VerifierEngine.ExecuteBeforeSet(this, property.Name, newValue);
      if (vrc.Any(vr => vr.IsError && vr.VerifierOptions.ShouldExitOnBeforeSetError)) return false;
      return true;
    }

    protected internal virtual void ValidatePropertyAfterSet(EntityProperty property, object newValue) {
      this.VerifierEngine.ExecuteAfterSet(this, property.Name);
    }

    #endregion

    internal void SetValueWithChangeNotification(DataEntityProperty property, object newValue) {
      property = property.GetMatchingProperty(this.EntityMetadata);
      object oldValue = GetValueRaw(property, EntityVersion.Default);
      if (Object.Equals(oldValue, newValue)) return;

      EntityGroup eg = null;
      if (ParentEntity != null) {
        eg = ParentEntity.EntityGroup;
        if (!ParentEntity.FireEntityChanging(EntityAction.Change)) return;
        var pc = new EntityPropertyChangingEventArgs(ParentEntity, ParentEntityProperty, this, property, newValue);
        eg.OnEntityPropertyChanging(pc);
        if (pc.Cancel) return;
      }
      SetValueWithChangeTracking(property, newValue);
      if (ParentEntity != null) {
        if (ParentEntity.EntityState.IsUnchanged()
            && this.EntityManager != null
            && !this.EntityManager.IsLoadingEntity
            && property.IsNativeProperty)
          ParentEntity.EntityState = EntityState.Modified;

        eg.OnEntityPropertyChanged(new EntityPropertyChangedEventArgs(
          ParentEntity, ParentEntityProperty, this, property, newValue));
        eg.OnEntityChanged(new EntityChangedEventArgs(ParentEntity, EntityAction.Change));
      }
    }

    private object GetOriginalValue(DataEntityProperty property) {
      if (property.IsComplexType) {
        return ((ComplexObject)CurrentValues[property.Ordinal]).GetOriginalVersion();
      } else {
        object val;
        if (_originalValuesMap != null && _originalValuesMap.TryGetValue(property.Name, out val)) {
          return val;
        } else {
          return CurrentValues[property.Ordinal];
        }
      }
    }

    internal ComplexObject GetOriginalVersion() {
      var originalClone = ComplexObject.Create(Parent, ParentProperty);
      var metadata = EntityMetadataStore.Instance.GetEntityMetadata(this.GetType());
      metadata.DataProperties.ForEach((p, i) => originalClone.CurrentValues[i] = this.GetOriginalValue(p));
      return originalClone;
    }

    private object GetProposedValue(DataEntityProperty property) {
      object val;
      if (_proposedValuesMap != null && _proposedValuesMap.TryGetValue(property.Name, out val)) {
        return val;
      } else {
        return CurrentValues[property.Ordinal];
      }
    }

    protected internal void SetValueWithChangeTracking(DataEntityProperty property, object newValue) {
      TrackChange(property);
      SetValueRaw(property, newValue);
    }

    protected internal void SetValueRaw(DataEntityProperty property, object newValue) {
      if (this.SerializationContext == null && property.IsComplexType) {
        var co = (ComplexObject) CurrentValues[property.Ordinal];
        co.AbsorbCurrentValues((ComplexObject) newValue);
        return;
      }
      if (this.SerializationContext != null && newValue != null && (property.DataType == typeof(DateTime))) {
        newValue = ConvertToSqlDateTime((DateTime)newValue);
      }
      CurrentValues[property.Ordinal] = newValue;
    }

    private DateTime ConvertToSqlDateTime(DateTime dt) {
      long ticks = 100000L * (dt.Ticks / 100000L);  // We need to round here to be identical to SQL Server.
      var sqlDec = new DateTime(ticks);
      return sqlDec;
    }

    internal void AbsorbCurrentValues(ComplexObject co) {
      var metadata = EntityMetadataStore.Instance.GetEntityMetadata(this.GetType());
      metadata.DataProperties.ForEach((p, i) => {
        if (!p.IsComplexType) {
          CurrentValues[i] = co._currentValues[i];
        } else {
          ((ComplexObject)CurrentValues[i]).AbsorbCurrentValues((ComplexObject)co._currentValues[i]);
        }
      });
    }

    internal void TrackChange(DataEntityProperty property) {
      if (ParentEntity == null) return;
      ParentEntity.TrackChange(ParentEntityProperty);
      if (ParentEntity.EntityVersion == EntityVersion.Current) {
        BackupOriginalValueIfNeeded(property);
      } else if (ParentEntity.EntityVersion == EntityVersion.Proposed) {
        BackupOriginalValueIfNeeded(property);
        BackupProposedValueIfNeeded(property);
      }
    }

    internal void RestoreBackupVersion(EntityVersion version) {
      if (version == EntityVersion.Original) {
        if (_originalValuesMap != null) {
          RestoreOriginalValues(_originalValuesMap, version);
          _originalValuesMap = null;
        }
      } else if (version == EntityVersion.Proposed) {
        if (_proposedValuesMap != null) {
          RestoreOriginalValues(_proposedValuesMap, version);
          _proposedValuesMap = null;
        }
      }
    }

    private void RestoreOriginalValues(BackupValuesMap backupMap, EntityVersion version) {
      backupMap.ForEach(kvp => {
        var val = kvp.Value;
        if (val is ComplexObject) {
          ((ComplexObject)val).RestoreBackupVersion(version);
        }
        CurrentValues[EntityMetadata.DataProperties[kvp.Key].Ordinal] = val;
      });
    }

    [DataMember]
    internal OriginalValuesMap _originalValuesMap;

    private void BackupOriginalValueIfNeeded(DataEntityProperty property) {
      if (_originalValuesMap == null) {
        _originalValuesMap = new OriginalValuesMap();
      }
      if (_originalValuesMap.ContainsKey(property.Name)) {
        return;
      }
      _originalValuesMap.Add(property.Name, CurrentValues[property.Ordinal]);
    }

    private void BackupProposedValueIfNeeded(DataEntityProperty property) {
      if (_proposedValuesMap == null) {
        _proposedValuesMap = new BackupValuesMap();
      }
      if (_proposedValuesMap.ContainsKey(property.Name)) {
        return;
      }
      _proposedValuesMap.Add(property.Name, CurrentValues[property.Ordinal]);
    }
    #endregion

    #region IStructuralObject Implementation

    internal object[] CurrentValues {
      get {
        if (_currentValues == null) {
          var metadata = EntityMetadataStore.Instance.GetEntityMetadata(this.GetType());
          _currentValues = metadata.DefaultValues.Select((v, i) =>
            v is ComplexObject ? Create(this, metadata.GetPropertyForOrdinal(i)) : v
          ).ToArray();
        }
        return _currentValues;
      }
      set { _currentValues = value; }
    }

    VerifierEngine IStructuralObject.VerifierEngine {
      get {
        if (Parent != null)
          return Parent.VerifierEngine;
        return null;
      }
    }

    #endregion

    #region Equality with out RIA

    /// <summary>
    /// Compare two instances for Equality using their structure rather than their identity.
    /// This methods gets called recursively for nested ComplexObjects.
    /// </summary>
    /// <param name="co">The instance to compare against. Must not be null.</param>
    /// <returns>True if they have the same structure.</returns>
    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "StructuralEquals(System.Object)", Justification = "Method already checks for null.")]
    public bool StructuralEquals(object obj) {
      ComplexObject co = obj as ComplexObject;
      if (co == null) return false;

      bool equal = this.CurrentValues
        .Zip(co.CurrentValues, (o1, o2) => o1 is ComplexObject ? ((ComplexObject)o1).StructuralEquals(o2) : Object.Equals(o1, o2))
        .All(b => b);

      return equal;
    }

    /// <summary>
    /// Determines whether the specified Object is equal to this Object.
    /// </summary>
    /// <param name="obj">
    /// The Object to compare with this instance.
    /// </param>
    /// <returns>
    /// True if the specified Object is equal to this instance.
    /// </returns>
    /// <remarks>
    /// Since this object always participates in an EM, you must only compare references
    /// because within an EntityManager we only have one instance of a child object.
    /// </remarks>
    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "FensaFen.EntityModel.ComplexObject.Equals(System.Object)", Justification = "Although legal to pass null argument here, this method would return false in either case.")]
    public override bool Equals(Object obj) {
      return Object.ReferenceEquals(this, obj);
    }

    #endregion

    #region Serialization related

    [OnSerializing]
    internal void OnSerializing(StreamingContext context) {
      SerializationContext tlvalue = SerializationContext.ThreadLocalValue;
      if (tlvalue != null) {
        this.SerializationContext = new SerializationContext(tlvalue);
      } else {
        this.SerializationContext = null;
      }
      // serialization is also the server->client path.
      if (this.SerializationContext == null || this.SerializationContext.State == SerializationState.Deserializing) {
        this.SerializationContext = SerializationContext.Serializing;
      }
    }

    [OnSerialized]
    internal void OnSerialized(StreamingContext context) {
      this.SerializationContext = null;
    }

    [OnDeserializing]
    internal void OnDeserializingMethod(StreamingContext context) {
      this.SerializationContext = SerializationContext.Deserializing;
    }

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context) {
      this.SerializationContext = null;
    }

    protected internal SerializationContext SerializationContext {
      get {
        if(_serializationContext!=null) {// We are in our local context, which means we are doing a save or a query.
          return _serializationContext;
        }
        SerializationContext tlvalue = SerializationContext.ThreadLocalValue;
        if (tlvalue != null) { 
          return tlvalue;
        }
        return null;
      }
      set {
        _serializationContext = value;
      }
    }
    #endregion

    #region Auto-property instance variables

    private List<VerifierResult> _validationErrors;
    private string _propertyPathPrefix;
    private SerializationContext _serializationContext;
    #endregion

    #region Instance variables

    // Hold on to this reference so we don't have to keep create new instances for the property.
    private ComplexAspect _complexAspect;

    private object[] _currentValues;
    private BackupValuesMap _proposedValuesMap;
    private IStructuralObject _parent;
    private DataEntityProperty _parentProperty;
    private EntityMetadata _entityMetadata;

    #endregion

    /// <summary>
    /// Object that represents a piece of metadata describing the property and type names for this instance.
    /// </summary>
    public class EntityPropertyNames {
    }
  }

  #region CacheStateManager class

  /// <summary>
  /// Class returned from the <see cref="EntityManager.CacheStateManager"/> property that
  /// exposes the <see cref="EntityCacheState"/> methods on the associated <see cref="EntityManager"/>.
  /// </summary>
  public class CacheStateManager {
    internal CacheStateManager(EntityManager entityManager) {
      _entityManager = entityManager;
    }

    /// <summary>
    /// Create an <see cref="EntityCacheState"/> using the the entities from
    /// the associated  <see cref="EntityManager"/>.
    /// </summary>
    /// <returns>The new <see cref="EntityCacheState"/>. </returns>
    public EntityCacheState GetCacheState() {
      return GetCacheState(true);
    }

    internal EntityCacheState GetCacheState(bool useDeepClone) {
      var a = new EntityCacheState(_entityManager);
      if (!useDeepClone) return a;
      return a.DeepClone();
    }

    /// <summary>
    /// Create an <see cref="EntityCacheState"/> using specified entities. This overload
    /// is normally used to create a subset of EntityState.
    /// </summary>
    /// <param name="entities">
    /// The collection of <see cref="Entity"/> entities to place in the cache. They must
    /// all belong to the same <see cref="EntityManager"/>. </param>
    /// <returns>The new <see cref="EntityCacheState"/>.</returns>
    public EntityCacheState GetCacheState(System.Collections.IEnumerable entities) {
      return GetCacheState(entities, true);
    }

    internal EntityCacheState GetCacheState(System.Collections.IEnumerable entities, bool useDeepClone) {
      var a = new EntityCacheState(_entityManager, entities);
      if (!useDeepClone) return a;
      return a.DeepClone();
    }


    /// <summary>
    /// Save an <see cref="EntityCacheState"/> to a stream
    /// </summary>
    /// <param name="stream">
    /// Any writable Stream.
    /// </param>
    /// <param name="closeOnExit">
    /// If true the passed in <see cref="Stream"/> will be closed after completion of this operation. The default is true.
    /// </param>
    /// <param name="useBinaryFormat">
    /// If true (the default), serializes entities using the more compact and rapid BinaryFormatter. Otherwise, uses the DataContractSerializer which
    /// may be easier to interpret but will be slower and the serialized results may be much larger.
    /// </param>
    public void SaveCacheState(System.IO.Stream stream, bool closeOnExit = true, bool useBinaryFormat = true) {
      this.GetCacheState(false).Save(stream, closeOnExit, useBinaryFormat);
    }

    /// <summary>
    /// Save an <see cref="EntityCacheState"/> to a stream
    /// </summary>
    /// <param name="entities">
    /// An enumerable.
    /// </param>
    /// <param name="stream">
    /// Any writable Stream.
    /// </param>
    /// <param name="closeOnExit">
    /// If true the passed in <see cref="Stream"/> will be closed after completion of this operation. The default is true.
    /// </param>
    /// <param name="useBinaryFormat">
    /// If true (the default), serializes entities using the more compact and rapid BinaryFormatter. Otherwise, uses the DataContractSerializer which
    /// may be easier to interpret but will be slower and the serialized results may be much larger.
    /// </param>
    public void SaveCacheState(System.Collections.IEnumerable entities, Stream stream, bool closeOnExit = true, bool useBinaryFormat = true) {
      this.GetCacheState(entities, false).Save(stream, closeOnExit, useBinaryFormat);
    }
    

    /// <summary>
    /// Restore an EntityCacheState into this EntityManager. Will use <see cref="RestoreStrategy.Normal"/>.
    /// </summary>
    /// <param name="entityCacheState">
    /// A previously created <see cref="EntityCacheState"/>.
    /// </param>
    public void RestoreCacheState(EntityCacheState entityCacheState) {
      entityCacheState.Merge(this._entityManager, RestoreStrategy.Normal);
    }

    /// <summary>
    /// Restore an EntityCacheState into this EntityManager.
    /// </summary>
    /// <param name="entityCacheState">
    /// A previously created <see cref="EntityCacheState"/>.
    /// </param>
    /// <param name="strategy">
    /// How the restore operation should handle 'clobbering'. The default is <see cref="RestoreStrategy.Normal"/>. 
    /// <see cref="EntityCacheState.Merge(EntityManager, RestoreStrategy)"/> for a more detailed discussion
    /// of clobbering.
    /// </param>
    public void RestoreCacheState(EntityCacheState entityCacheState, RestoreStrategy strategy) {
      entityCacheState.Merge(this._entityManager, strategy);
    }

    /// <summary>
    /// Restore an EntityCacheState directly from a Stream into this EntityManager.
    /// </summary>
    /// <param name="stream">
    /// A stream representing a cache state previously serialized via <see cref="EntityCacheState.Save(Stream,bool,bool)"/>.
    /// </param>
    /// <param name="strategy">
    /// How the restore operation should handle 'clobbering'. The default is <see cref="RestoreStrategy.Normal"/>. 
    /// <see cref="EntityCacheState.Merge(EntityManager, RestoreStrategy)"/> for a more detailed discussion
    /// of clobbering.
    /// </param>
    /// <param name="closeOnExit">
    /// If true the passed in <see cref="Stream"/> will be closed after completion of this operation. The default is true.
    /// </param>
    /// <param name="useBinaryFormat">
    /// If true (the default), the stream is expected to have been serialized using the more compact and rapid BinaryFormatter. 
    /// Otherwise, uses the DataContractSerializer which may be easier to interpret but will be slower.
    /// </param>
    public void RestoreCacheState(Stream stream, RestoreStrategy strategy,
        bool closeOnExit = true, bool useBinaryFormat = true) {
      var entityCacheState = EntityCacheState.Restore(stream, closeOnExit, useBinaryFormat);
      entityCacheState.Merge(this._entityManager, strategy);
    }

    private EntityManager _entityManager;

  }
  #endregion
}
