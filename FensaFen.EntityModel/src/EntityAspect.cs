using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Represents the additional information that the framework uses to track the state and
  /// behavior of an entity: its <see cref="EntityState"/>, its <see cref="EntityGroup"/> (and through
  /// it its <see cref="EntityManager"/>), its property values and their original and proposed
  /// versions, its entity references and its validation errors.
  /// </summary>
  /// <remarks>
  /// An <see cref="Entity"/> creates its aspect on first use. The aspect of any entity, including a
  /// POCO entity (see <see cref="PocoEntityAspect"/>), is returned by <see cref="Wrap"/>.
  /// </remarks>
  [DataContract(Name = "EA", Namespace = DataContractNamespaces.NameSpace2009V1)]
  public class EntityAspect : IStructuralObject, IEditableObject, IEditableObjectInterceptor, IComparable,
    INotifyVerifierResults, INotifyDataErrorInfo, IDataErrorInfo, IRevertibleChangeTracking, INotifyPropertyChanged {

    /// <summary>
    /// Creates the aspect of an entity. There is one aspect per entity.
    /// </summary>
    public EntityAspect(Object entity) {
      _entity = entity;
      _entityState = EntityState.Detached;
      _entityVersion = EntityVersion.Current;
      _indexInEntityGroup = -1;
    }

    #region Wrap

    /// <summary>
    /// Returns the aspect of an entity (of any kind), creating one for a POCO entity that has none;
    /// null for null. An aspect passed in is returned as it is.
    /// </summary>
    public static EntityAspect Wrap(Object entity) {
      if (entity == null) return null;
      var aspect = GetEntityAspectOrNull(entity);
      if (aspect != null) return aspect;
      var pocoEntity = entity as IHasPocoEntityAspect;
      aspect = new PocoEntityAspect(entity);
      if (pocoEntity != null) {
        pocoEntity.EntityAspect = aspect;
      } else {
        AddAspectToMap(aspect);
      }
      return aspect;
    }

    /// <summary>
    /// Returns the aspects of a list of entities.
    /// </summary>
    public static IEnumerable<EntityAspect> WrapAll(IEnumerable entities) {
      if (entities == null) return Enumerable.Empty<EntityAspect>();
      return entities.Cast<Object>().Select(e => Wrap(e));
    }

    /// <summary>
    /// Returns the aspect an object already has, or null when it is no entity or a POCO entity
    /// without one.
    /// </summary>
    internal static EntityAspect GetEntityAspectOrNull(Object item) {
      if (item == null) return null;
      var aspect = item as EntityAspect;
      if (aspect != null) return aspect;
      var entity = item as IEntity;
      if (entity != null) return entity.EntityAspect;
      var pocoEntity = item as IHasPocoEntityAspect;
      if (pocoEntity != null) return pocoEntity.EntityAspect;
      lock (__aspectMap) {
        if (__aspectMap.TryGetValue(item, out aspect)) return aspect;
      }
      return null;
    }

    /// <summary>
    /// Records the aspect of a POCO entity that cannot hold its own aspect.
    /// </summary>
    protected internal static void AddAspectToMap(EntityAspect aspect) {
      if (aspect == null || aspect.Entity == null) return;
      lock (__aspectMap) {
        __aspectMap.Remove(aspect.Entity);
        __aspectMap.Add(aspect.Entity, aspect);
      }
    }

    private static readonly ConditionalWeakTable<Object, EntityAspect> __aspectMap = new ConditionalWeakTable<object, EntityAspect>();

    #endregion

    #region Public properties

    /// <summary>
    /// The entity of this aspect.
    /// </summary>
    public Object Entity {
      get { return _entity; }
      internal set { _entity = value; }
    }

    /// <summary>
    /// The <see cref="EntityManager"/> the entity is attached to; null when the entity is detached.
    /// </summary>
    public EntityManager EntityManager {
      get {
        if (EntityState.IsDetached()) return null;
        return InternalEntityManager;
      }
    }

    /// <summary>
    /// The state of the entity.
    /// </summary>
    [DataMember]
    public EntityState EntityState {
      get { return _entityState; }
      internal set {
        if (_entityState == value) return;
        _entityState = value;
        OnPropertyChanged("EntityState");
      }
    }

    /// <summary>
    /// The group of the entity. A detached entity that has never been attached belongs to the
    /// <see cref="EntityMetadata.NullEntityGroup"/> of its type.
    /// </summary>
    public EntityGroup EntityGroup {
      get {
        if (_entityGroup == null && _entity != null) {
          var metadata = EntityMetadata;
          if (metadata != null) _entityGroup = metadata.NullEntityGroup;
        }
        return _entityGroup;
      }
      internal set { _entityGroup = value; }
    }

    /// <summary>
    /// The name of the entity set of the entity.
    /// </summary>
    [DataMember]
    public string EntitySetName { get; set; }

    /// <summary>
    /// The key of the entity, from the current values of its key properties.
    /// </summary>
    public EntityKey EntityKey {
      get {
        var keyValues = GetValuesRaw(EntityMetadata.KeyProperties);
        return new EntityKey(Entity.GetType(), keyValues, false);
      }
    }

    /// <summary>
    /// The <see cref="EntityMetadata"/> of the entity type.
    /// </summary>
    public EntityMetadata EntityMetadata {
      get {
        if (_entityMetadata == null && _entity != null) {
          _entityMetadata = EntityMetadataStore.Instance.GetEntityMetadata(_entity.GetType());
        }
        return _entityMetadata;
      }
    }

    /// <summary>
    /// The verifier engine of the entity's manager; null when the entity has no manager.
    /// </summary>
    public VerifierEngine VerifierEngine {
      get {
        var em = InternalEntityManager;
        return em == null ? null : em.VerifierEngine;
      }
    }

    /// <summary>
    /// The current validation errors of the entity.
    /// </summary>
    public ValidationErrorsCollection ValidationErrors {
      get {
        if (_validationErrors == null) _validationErrors = new ValidationErrorsCollection(this);
        return _validationErrors;
      }
    }

    /// <summary>
    /// Whether the entity is added, modified or deleted.
    /// </summary>
    public bool IsChanged {
      get { return EntityState.IsAddedOrModifiedOrDeleted(); }
    }

    /// <summary>
    /// Whether this entity is the null entity of its type (see <see cref="EntityManager.GetNullEntity"/>).
    /// </summary>
    public bool IsNullEntity {
      get { return _isNullEntity; }
    }

    /// <summary>
    /// Whether this entity is a placeholder for an entity that an asynchronous navigation is still fetching.
    /// </summary>
    public bool IsPendingEntity {
      get { return _isPendingEntity; }
      internal set { _isPendingEntity = value; }
    }

    /// <summary>
    /// Whether this entity is a null entity or a pending entity.
    /// </summary>
    public bool IsNullOrPendingEntity {
      get { return IsNullEntity || IsPendingEntity; }
    }

    #endregion

    #region Internal properties

    /// <summary>
    /// The manager of the entity's group, even when the entity is detached from it.
    /// </summary>
    internal EntityManager InternalEntityManager {
      get {
        var eg = _entityGroup;
        return eg == null ? null : eg.EntityManager;
      }
    }

    /// <summary>
    /// The version of the values that property reads return: Proposed while an edit (IEditableObject) is open.
    /// </summary>
    protected internal EntityVersion EntityVersion {
      get { return _entityVersion; }
      set { _entityVersion = value; }
    }

    /// <summary>
    /// Set while the entity is serialized or deserialized; property reads and writes are then raw.
    /// </summary>
    public SerializationContext SerializationContext {
      get {
        if (_serializationContext != null) return _serializationContext;
        return SerializationContext.ThreadLocalValue;
      }
      set { _serializationContext = value; }
    }

    /// <summary>
    /// The position of the entity in its group's collection; -1 when not in a group.
    /// </summary>
    internal int IndexInEntityGroup {
      get { return _indexInEntityGroup; }
      set { _indexInEntityGroup = value; }
    }

    /// <summary>
    /// The id of the last query that returned this entity.
    /// </summary>
    internal Guid CurrentQueryId { get; set; }

    /// <summary>
    /// Whether any key property has a temporary id issued by the manager.
    /// </summary>
    internal bool HasTemporaryEntityKey {
      get {
        var em = InternalEntityManager;
        if (em == null) return false;
        return EntityMetadata.KeyProperties.Any(p => em.TempIds.Contains(new UniqueId(p, GetValueRaw(p))));
      }
    }

    /// <summary>
    /// Whether a key property differs from its original value.
    /// </summary>
    internal bool EntityKeyHasChanged {
      get {
        return EntityMetadata.KeyProperties.Any(p =>
          !Object.Equals(GetValueRaw(p, EntityVersion.Original), GetValueRaw(p, EntityVersion.Current)));
      }
    }

    /// <summary>
    /// The names of the navigation properties whose related entities are loaded.
    /// </summary>
    [DataMember]
    internal List<String> LoadedNavigationPropertyNames {
      get { return _loadedNavigationPropertyNames; }
      set { _loadedNavigationPropertyNames = value; }
    }

    /// <summary>
    /// The pending changes of many-to-many navigation lists.
    /// </summary>
    [DataMember]
    internal ManyToManyChangeMap ManyToManyChangeMap { get; set; }

    /// <summary>
    /// The original values of changed properties, by property name.
    /// </summary>
    [DataMember]
    internal OriginalValuesMap OriginalValuesMap {
      get { return (_originalValuesMap == null || _originalValuesMap.Count == 0) ? null : _originalValuesMap; }
      set { _originalValuesMap = value; }
    }

    #endregion

    #region Events

    /// <summary>
    /// Raised when a property of the entity has changed (the entity's PropertyChanged).
    /// </summary>
    public event PropertyChangedEventHandler EntityPropertyChanged {
      add { _entityPropertyChanged += value; }
      remove { _entityPropertyChanged -= value; }
    }

    /// <summary>
    /// Raised when a property of this aspect (such as <see cref="EntityState"/>) has changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raised when the pending entity this aspect stands for has been fetched.
    /// </summary>
    public event EventHandler<PendingEntityResolvedEventArgs> PendingEntityResolved;

    /// <summary>
    /// Raises <see cref="EntityPropertyChanged"/>.
    /// </summary>
    internal void OnEntityPropertyChanged(PropertyChangedEventArgs e) {
      var handler = _entityPropertyChanged;
      if (handler != null) handler(Entity, e);
    }

    /// <summary>
    /// Raises the entity's PropertyChanged, through the entity so that it can intercept it.
    /// </summary>
    internal void FirePropertyChanged(PropertyChangedEventArgs e) {
      var eg = EntityGroup;
      if (eg != null && !eg.ChangeNotificationEnabled && !eg.IsNullGroup) return;
      var interceptor = Entity as IPropertyChangedInterceptor;
      if (interceptor != null) {
        interceptor.OnPropertyChanged(e);
      } else {
        OnEntityPropertyChanged(e);
      }
    }

    /// <summary>
    /// Raises the entity's PropertyChanged for a property.
    /// </summary>
    public void ForcePropertyChanged(PropertyChangedEventArgs e) {
      FirePropertyChanged(e);
    }

    internal void OnPendingEntityResolved(EntityAspect realWrapper) {
      var handler = PendingEntityResolved;
      if (handler != null) handler(this, new PendingEntityResolvedEventArgs(realWrapper == null ? null : realWrapper.Entity));
    }

    /// <summary>
    /// Reports a change of this entity to its group (and manager).
    /// </summary>
    internal void TrackChanged(EntityChangedEventArgs args) {
      var eg = EntityGroup;
      if (eg != null) eg.OnEntityChanged(args);
    }

    private void OnPropertyChanged(string propertyName) {
      var handler = PropertyChanged;
      if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool FireEntityChanging(EntityAction action) {
      var eg = EntityGroup;
      if (eg == null) return true;
      return eg.OnEntityChanging(new EntityChangingEventArgs(this, action));
    }

    private void FireEntityChanged(EntityAction action) {
      var eg = EntityGroup;
      if (eg != null) eg.OnEntityChanged(new EntityChangedEventArgs(this, action));
    }

    #endregion

    #region Entity state

    /// <summary>
    /// Commits the changes of the entity: an added or modified entity becomes Unchanged with its
    /// current values as original values, a deleted entity leaves the cache.
    /// </summary>
    public void AcceptChanges() {
      if (EntityState.IsDetached()) return;
      if (!FireEntityChanging(EntityAction.Commit)) return;
      if (EntityState.IsDeleted()) {
        EntityGroup.RemoveEntity(this);
        DetachRelatedEntities();
      } else {
        ClearBackupVersion(EntityVersion.Original);
        EntityState = EntityState.Unchanged;
      }
      ManyToManyChangeMap = null;
      FireEntityChanged(EntityAction.Commit);
    }

    /// <summary>
    /// Undoes the changes of the entity: an added entity leaves the cache, a modified or deleted
    /// entity gets back its original values and becomes Unchanged.
    /// </summary>
    public void RejectChanges() {
      var state = EntityState;
      if (!state.IsAddedOrModifiedOrDeleted()) return;
      if (!FireEntityChanging(EntityAction.Rollback)) return;
      if (state.IsAdded()) {
        var em = InternalEntityManager;
        if (em != null) {
          em.RemoveEntity(this, false);
        } else {
          EntityGroup.RemoveEntity(this);
        }
      } else {
        var changedProperties = EntityMetadata.DataProperties
          .Where(p => !Object.Equals(GetValueRaw(p, EntityVersion.Original), GetValueRaw(p, EntityVersion.Current)))
          .ToList();
        RestoreBackupVersion(EntityVersion.Original);
        ClearBackupVersion(EntityVersion.Original);
        ClearBackupVersion(EntityVersion.Proposed);
        _entityVersion = EntityVersion.Current;
        EntityState = EntityState.Unchanged;
        ManyToManyChangeMap = null;
        if (state.IsDeleted()) {
          ReferenceManager.InternalReferences.ToList().ForEach(r => r.UndeleteReferences());
        }
        // Navigation properties whose foreign key came back follow it.
        changedProperties.ForEach(p => RefreshNavigationForFkChange(p));
        changedProperties.ForEach(p => FirePropertyChanged(new PropertyChangedEventArgs(p.Name)));
      }
      FireEntityChanged(EntityAction.Rollback);
    }

    /// <summary>
    /// Whether the entity is added, modified or deleted.
    /// </summary>
    public bool HasChanges() {
      return EntityState.IsAddedOrModifiedOrDeleted();
    }

    /// <summary>
    /// Marks the entity for deletion at the next save; an added entity simply leaves the cache.
    /// Related entities whose relation cascades deletes are deleted with it.
    /// </summary>
    public void Delete() {
      var state = EntityState;
      if (state.IsDeletedOrDetached()) return;
      if (state.IsAdded()) {
        var em = InternalEntityManager;
        if (em != null) em.RemoveEntity(this, false);
        return;
      }
      if (!FireEntityChanging(EntityAction.Delete)) return;
      // Dependents of a cascading relation are gathered first, while they can still be reached,
      // and deleted once this entity is marked, so a cascade that leads back here stops.
      var cascaded = ReferenceManager.InternalReferences
        .Where(r => !r.IsEmpty && r.Link.ShouldCascadeDeletes)
        .SelectMany(r => r.Values.Cast<Object>())
        .Where(o => o != null)
        .ToList();
      EntityState = EntityState.Deleted;
      cascaded.ForEach(o => Wrap(o).Delete());
      UpdateUnresolvedParentMapAfterDeleteOrRemove();
      ReferenceManager.InternalReferences.ToList().ForEach(r => r.FixupReferences());
      FireEntityChanged(EntityAction.Delete);
    }

    /// <summary>
    /// Marks an unchanged entity as added.
    /// </summary>
    public void SetAdded() {
      if (EntityState.IsDetached()) throw new InvalidOperationException("A detached entity cannot be marked as added.");
      ClearBackupVersion(EntityVersion.Original);
      EntityState = EntityState.Added;
      FireEntityChanged(EntityAction.Change);
    }

    /// <summary>
    /// Marks an unchanged entity as modified.
    /// </summary>
    public void SetModified() {
      if (EntityState.IsDetached()) throw new InvalidOperationException("A detached entity cannot be marked as modified.");
      if (EntityState.IsUnchanged()) {
        EntityState = EntityState.Modified;
        FireEntityChanged(EntityAction.Change);
      }
    }

    /// <summary>
    /// Turns this entity into the null entity of its type.
    /// </summary>
    internal void SetNullEntity() {
      _isNullEntity = true;
      EntityState = EntityState.Detached;
    }

    /// <summary>
    /// Removes the entity from its manager.
    /// </summary>
    public void RemoveFromManager() {
      InternalEntityManager.RemoveEntity(this);
    }

    #endregion

    #region Values

    /// <summary>
    /// The current values, by property ordinal; defaults of the type until set.
    /// </summary>
    private object[] CurrentValues {
      get {
        if (_currentValues == null) {
          var metadata = EntityMetadata;
          _currentValues = metadata.DefaultValues.Select((v, i) => {
            var p = metadata.DataProperties[i];
            return p.IsComplexType ? ComplexAspect.Create(this, p) : v;
          }).ToArray();
        }
        return _currentValues;
      }
    }

    /// <summary>
    /// Returns the value of a property for the version that reads return.
    /// </summary>
    public object GetValueRaw(DataEntityProperty property) {
      return GetValueRaw(property, EntityVersion.Default);
    }

    /// <summary>
    /// Returns the values of several properties.
    /// </summary>
    internal object[] GetValuesRaw(IEnumerable<DataEntityProperty> properties) {
      return properties.Select(p => GetValueRaw(p)).ToArray();
    }

    /// <summary>
    /// Returns the raw, unprocessed value of a property for a version without triggering any events.
    /// While an edit is open the current version is the value from before the edit and the proposed
    /// version is the edited value.
    /// </summary>
    public virtual Object GetValueRaw(DataEntityProperty property, EntityVersion version) {
      if (version == EntityVersion.Default) version = EntityVersion;
      var name = property.Name;
      object value;
      if (version == EntityVersion.Current) {
        if (EntityVersion == EntityVersion.Proposed && _proposedValuesMap != null && _proposedValuesMap.TryGetValue(name, out value)) {
          return value;
        }
      } else if (version == EntityVersion.Original) {
        if (_originalValuesMap != null && _originalValuesMap.TryGetValue(name, out value)) {
          return value;
        }
      }
      return CurrentValues[property.Ordinal];
    }

    /// <summary>
    /// Sets the value of a property without change tracking or events.
    /// </summary>
    public virtual void SetValueRaw(DataEntityProperty property, Object newValue) {
      CurrentValues[property.Ordinal] = newValue;
    }

    /// <summary>
    /// Sets the value of a property, keeping the value it replaces as original (and, while an edit
    /// is open, as proposed backup) value.
    /// </summary>
    protected internal virtual void SetValueWithChangeTracking(DataEntityProperty property, Object newValue) {
      var eg = EntityGroup;
      if (eg != null && eg.ChangeTrackingEnabled && !EntityState.IsDetached()) {
        var name = property.Name;
        if (!EntityState.IsAdded()) {
          if (_originalValuesMap == null) _originalValuesMap = new OriginalValuesMap();
          if (!_originalValuesMap.ContainsKey(name)) _originalValuesMap[name] = GetValueRaw(property, EntityVersion.Current);
        }
      }
      if (EntityVersion == EntityVersion.Proposed) {
        if (_proposedValuesMap == null) _proposedValuesMap = new BackupValuesMap();
        if (!_proposedValuesMap.ContainsKey(property.Name)) _proposedValuesMap[property.Name] = CurrentValues[property.Ordinal];
      }
      SetValueRaw(property, newValue);
    }

    /// <summary>
    /// Sets the value of a property with change tracking and the change events: EntityChanging
    /// and EntityPropertyChanging first (either can cancel), then EntityPropertyChanged,
    /// PropertyChanged and EntityChanged. An unchanged entity becomes modified.
    /// </summary>
    public void SetValueWithChangeNotification(DataEntityProperty property, object newValue) {
      var oldValue = GetValueRaw(property);
      if (Object.Equals(oldValue, newValue)) return;
      var eg = EntityGroup;
      if (!FireEntityChanging(EntityAction.Change)) return;
      var changingArgs = new EntityPropertyChangingEventArgs(this, property, newValue);
      if (eg != null) eg.OnEntityPropertyChanging(changingArgs);
      if (changingArgs.Cancel) return;

      SetValueWithChangeTracking(property, newValue);

      var em = InternalEntityManager;
      if (EntityState.IsUnchanged() && property.IsNativeProperty && (em == null || !em.IsLoadingEntity)) {
        EntityState = EntityState.Modified;
      }
      RefreshNavigationForFkChange(property);
      if (eg != null) eg.OnEntityPropertyChanged(new EntityPropertyChangedEventArgs(this, property, newValue));
      FirePropertyChanged(new PropertyChangedEventArgs(property.Name));
      FireEntityChanged(EntityAction.Change);
    }

    /// <summary>
    /// Sets a (foreign key) property to the value of a property of another entity.
    /// </summary>
    internal void SetValue(DataEntityProperty property, EntityAspect fromWrapper, DataEntityProperty fromProperty) {
      SetValueWithChangeNotification(property, fromWrapper.GetValueRaw(fromProperty));
    }

    /// <summary>
    /// Returns the value of a property, through its interceptors.
    /// </summary>
    public virtual object GetValue(EntityProperty property) {
      return property.GetValue(Entity);
    }

    /// <summary>
    /// Returns the value of a data property for a version, through its interceptors.
    /// </summary>
    public virtual object GetValue(DataEntityProperty property, EntityVersion version) {
      return property.GetValue(Entity, version);
    }

    /// <summary>
    /// Sets the value of a property, through its interceptors.
    /// </summary>
    public virtual void SetValue(EntityProperty property, object value) {
      property.SetValue(Entity, value);
    }

    /// <summary>
    /// After a foreign key property changed, the scalar navigation property it belongs to follows
    /// it to the entity with the new key.
    /// </summary>
    private void RefreshNavigationForFkChange(DataEntityProperty property) {
      if (!property.IsForeignKeyProperty || InternalEntityManager == null) return;
      var navProp = property.RelatedNavEntityProperty;
      if (navProp == null || SerializationContext != null) return;
      var eref = ReferenceManager.Get(navProp.RelationLink) as IScalarEntityReference;
      if (eref != null) eref.RefreshForFkChange();
    }

    #endregion

    #region Versions (hooks that PocoEntityAspect overrides)

    /// <summary>
    /// Drops the original or the proposed backup values.
    /// </summary>
    protected internal virtual void ClearBackupVersion(EntityVersion version) {
      if (version == EntityVersion.Original) {
        _originalValuesMap = null;
      } else {
        _proposedValuesMap = null;
      }
    }

    /// <summary>
    /// Makes the original or the proposed backup values current again.
    /// </summary>
    protected virtual void RestoreBackupVersion(EntityVersion version) {
      var map = version == EntityVersion.Original ? (BackupValuesMap)_originalValuesMap : _proposedValuesMap;
      if (map == null) return;
      var properties = EntityMetadata.DataProperties;
      foreach (var kvp in map) {
        var property = properties[kvp.Key] as DataEntityProperty;
        if (property != null) CurrentValues[property.Ordinal] = kvp.Value;
      }
    }

    /// <summary>
    /// Whether the current values of the given properties equal those of another aspect.
    /// </summary>
    protected virtual bool AreEqual(EntityAspect sourceWrapper, IEnumerable<DataEntityProperty> properties) {
      if (sourceWrapper == null) return false;
      return properties.All(p => Object.Equals(GetValueRaw(p, EntityVersion.Current), sourceWrapper.GetValueRaw(p, EntityVersion.Current)));
    }

    /// <summary>
    /// Takes the current, original and proposed values of another aspect of the same type.
    /// </summary>
    protected virtual void ReplaceAllCore(EntityAspect sourceWrapper, bool copy) {
      CopyCurrentValuesFrom(sourceWrapper);
      _originalValuesMap = sourceWrapper._originalValuesMap == null ? null : new OriginalValuesMap(sourceWrapper._originalValuesMap);
      _proposedValuesMap = sourceWrapper._proposedValuesMap == null ? null : new BackupValuesMap(sourceWrapper._proposedValuesMap);
    }

    /// <summary>
    /// Makes the current values of another aspect the original values of this one.
    /// </summary>
    protected virtual void ReplaceOriginalCore(EntityAspect sourceWrapper, bool copy) {
      var map = new OriginalValuesMap();
      foreach (var p in EntityMetadata.DataProperties) {
        map[p.Name] = sourceWrapper.GetValueRaw(p, EntityVersion.Current);
      }
      _originalValuesMap = map;
    }

    /// <summary>
    /// Takes the values of a freshly fetched aspect as current and original values.
    /// </summary>
    protected virtual void ReplaceCurrentOnLoadCore(EntityAspect sourceWrapper) {
      CopyCurrentValuesFrom(sourceWrapper);
      _originalValuesMap = null;
      _proposedValuesMap = null;
    }

    private void CopyCurrentValuesFrom(EntityAspect sourceWrapper) {
      foreach (var p in EntityMetadata.DataProperties) {
        CurrentValues[p.Ordinal] = sourceWrapper.GetValueRaw(p, EntityVersion.Current);
      }
    }

    internal bool AreEqualTo(EntityAspect sourceWrapper) {
      return AreEqual(sourceWrapper, EntityMetadata.DataProperties);
    }

    internal bool OriginalEquals(EntityAspect sourceWrapper) {
      return EntityMetadata.DataProperties.All(p =>
        Object.Equals(GetValueRaw(p, EntityVersion.Original), sourceWrapper.GetValueRaw(p, EntityVersion.Original)));
    }

    internal void ReplaceAll(EntityAspect sourceWrapper) {
      ReplaceAllCore(sourceWrapper, true);
    }

    internal void ReplaceOriginal(EntityAspect sourceWrapper) {
      ReplaceOriginalCore(sourceWrapper, true);
    }

    internal void ReplaceCurrentOnLoad(EntityAspect sourceWrapper) {
      ReplaceCurrentOnLoadCore(sourceWrapper);
    }

    /// <summary>
    /// Returns a detached copy of the entity with its own aspect, values, original values and state.
    /// </summary>
    public virtual EntityAspect CloneCore() {
      var entity = EntityMetadata.CreateEntity();
      var clone = new EntityAspect(entity);
      clone._currentValues = (object[])CurrentValues.Clone();
      clone._originalValuesMap = _originalValuesMap == null ? null : new OriginalValuesMap(_originalValuesMap);
      clone._entityState = _entityState;
      clone.EntitySetName = EntitySetName;
      clone._loadedNavigationPropertyNames = _loadedNavigationPropertyNames == null ? null : _loadedNavigationPropertyNames.ToList();
      clone.ManyToManyChangeMap = ManyToManyChangeMap;
      var svcs = entity as IEntitySvcs;
      if (svcs != null) svcs.SetEntityAspect(clone);
      return clone;
    }

    #endregion

    #region Editing (IEditableObject)

    void IEditableObject.BeginEdit() {
      var interceptor = Entity as IEditableObjectInterceptor;
      if (interceptor != null) interceptor.BeginEditCore(); else ((IEditableObjectInterceptor)this).BeginEditCore();
    }

    void IEditableObject.EndEdit() {
      var interceptor = Entity as IEditableObjectInterceptor;
      if (interceptor != null) interceptor.EndEditCore(); else ((IEditableObjectInterceptor)this).EndEditCore();
    }

    void IEditableObject.CancelEdit() {
      var interceptor = Entity as IEditableObjectInterceptor;
      if (interceptor != null) interceptor.CancelEditCore(); else ((IEditableObjectInterceptor)this).CancelEditCore();
    }

    void IEditableObjectInterceptor.BeginEditCore() {
      if (EntityVersion == EntityVersion.Proposed) return;
      _proposedValuesMap = null;
      EntityVersion = EntityVersion.Proposed;
    }

    void IEditableObjectInterceptor.EndEditCore() {
      if (EntityVersion != EntityVersion.Proposed) return;
      ClearBackupVersion(EntityVersion.Proposed);
      EntityVersion = EntityVersion.Current;
    }

    void IEditableObjectInterceptor.CancelEditCore() {
      if (EntityVersion != EntityVersion.Proposed) return;
      var changedNames = _proposedValuesMap == null ? new List<String>() : _proposedValuesMap.Keys.ToList();
      RestoreBackupVersion(EntityVersion.Proposed);
      ClearBackupVersion(EntityVersion.Proposed);
      EntityVersion = EntityVersion.Current;
      changedNames.ForEach(n => FirePropertyChanged(new PropertyChangedEventArgs(n)));
    }

    #endregion

    #region IRevertibleChangeTracking

    void IRevertibleChangeTracking.RejectChanges() {
      RejectChanges();
    }

    void IChangeTracking.AcceptChanges() {
      AcceptChanges();
    }

    #endregion

    #region IComparable

    int IComparable.CompareTo(object obj) {
      var other = Wrap(obj);
      if (other == null) return 1;
      if (other == this) return 0;
      return String.CompareOrdinal(EntityKey.ToString(), other.EntityKey.ToString());
    }

    #endregion

    #region References

    /// <summary>
    /// The entity references of this entity: one per navigation property, plus the inverse links
    /// other entities reach it through.
    /// </summary>
    internal EntityReferenceManager ReferenceManager {
      get {
        if (_referenceManager == null) _referenceManager = new EntityReferenceManager(this);
        return _referenceManager;
      }
    }

    /// <summary>
    /// Drops the entity references; new empty ones are made on next use.
    /// </summary>
    internal void ClearReferenceManager() {
      _referenceManager = null;
    }

    /// <summary>
    /// Returns the entity reference for a relation link.
    /// </summary>
    internal EntityReferenceBase GetEntityReference(EntityRelationLink link) {
      return ReferenceManager.Get(link);
    }

    /// <summary>
    /// Connects the entity to the related entities in the cache, and records it as waiting for
    /// parents that are not there yet.
    /// </summary>
    internal void FixupReferences() {
      ReferenceManager.InternalReferences.ToList().ForEach(r => r.FixupReferences());
    }

    /// <summary>
    /// Disconnects a detached entity from the related entities that still point at it.
    /// </summary>
    internal void DetachRelatedEntities() {
      if (_referenceManager == null) return;
      _referenceManager.InternalReferences.Where(r => !r.IsEmpty).ToList().ForEach(r => r.FixupReferences());
    }

    /// <summary>
    /// When this entity leaves the cache or is deleted, the children that it held are recorded as
    /// waiting for it (so that they find it again if it comes back), and it no longer waits for its
    /// own parents.
    /// </summary>
    internal void UpdateUnresolvedParentMapAfterDeleteOrRemove() {
      var em = InternalEntityManager;
      if (em == null || _referenceManager == null) return;
      var map = em.UnresolvedParentMap;
      foreach (var eref in _referenceManager.InternalReferences.ToList()) {
        if (eref.IsScalar) {
          var parentKey = GetRelatedKey(eref.Link);
          if (parentKey != null) map.RemoveChild(parentKey, eref.Link.GetInverse(), this);
        } else if (!eref.IsEmpty && !eref.Link.ShouldCascadeDeletes) {
          var key = EntityKey;
          eref.Values.Cast<Object>().ForEach(child => map.AddToMap(key, eref.Link, Wrap(child)));
        }
      }
    }

    /// <summary>
    /// The first entity in the cache related to this one through a link, found by the values of
    /// the link's properties.
    /// </summary>
    internal EntityAspect FindRelatedWrapper(EntityRelationLink link, bool includeDeleted) {
      return FindRelatedWrappers(link, includeDeleted).FirstOrDefault();
    }

    /// <summary>
    /// The entities in the cache related to this one through a link, found by the values of the
    /// link's properties.
    /// </summary>
    internal IEnumerable<EntityAspect> FindRelatedWrappers(EntityRelationLink link, bool includeDeleted = false) {
      var em = InternalEntityManager;
      if (em == null) return Enumerable.Empty<EntityAspect>();
      var fromValues = GetValuesRaw(link.FromRole.Properties);
      if (fromValues.Any(v => v == null)) return Enumerable.Empty<EntityAspect>();
      var toProperties = link.ToRole.Properties;
      return em.GetEntityGroup(link.ToRole.EntityType).Wrappers
        .Where(w => includeDeleted || !w.EntityState.IsDeleted())
        .Where(w => toProperties.Select((p, i) => Object.Equals(w.GetValueRaw(p), fromValues[i])).All(b => b))
        .ToList();
    }

    /// <summary>
    /// The key of the entity a link leads to, when the link's target properties are its key.
    /// </summary>
    private EntityKey GetRelatedKey(EntityRelationLink link) {
      if (!link.ToRole.Properties.All(p => p.IsPartOfKey)) return null;
      var keyValues = GetValuesRaw(link.FromRole.Properties);
      if (keyValues.Any(v => v == null)) return null;
      return new EntityKey(link.ToRole.EntityType, keyValues, false);
    }

    /// <summary>
    /// Records whether the related entities of a navigation property are loaded.
    /// </summary>
    internal void AddLoadedNavigationPropertyName(String propertyName, bool isLoaded) {
      if (String.IsNullOrEmpty(propertyName)) return;
      if (isLoaded) {
        if (_loadedNavigationPropertyNames == null) _loadedNavigationPropertyNames = new List<string>();
        if (!_loadedNavigationPropertyNames.Contains(propertyName)) _loadedNavigationPropertyNames.Add(propertyName);
      } else if (_loadedNavigationPropertyNames != null) {
        _loadedNavigationPropertyNames.Remove(propertyName);
      }
    }

    /// <summary>
    /// Records an entity added to or removed from a many-to-many navigation list.
    /// </summary>
    internal void AddManyToManyChange(String propertyName, Object entity, bool wasAdded) {
      if (ManyToManyChangeMap == null) ManyToManyChangeMap = new ManyToManyChangeMap();
      ManyToManyChangeMap.AddChangeMemo(propertyName, entity, wasAdded);
    }

    /// <summary>
    /// The entity references of one entity.
    /// </summary>
    internal class EntityReferenceManager {

      internal EntityReferenceManager(EntityAspect aspect) {
        _aspect = aspect;
        var metadata = aspect.EntityMetadata;
        if (metadata != null) {
          foreach (var navProp in metadata.NavigationProperties) {
            Get(navProp.RelationLink);
          }
        }
      }

      /// <summary>
      /// Returns the reference for a link, creating it on first use.
      /// </summary>
      internal EntityReferenceBase Get(EntityRelationLink link) {
        EntityReferenceBase eref;
        if (!_references.TryGetValue(link, out eref)) {
          eref = EntityReferenceBase.Create(_aspect, link);
          _references[link] = eref;
        }
        return eref;
      }

      /// <summary>
      /// The references made so far.
      /// </summary>
      internal IEnumerable<EntityReferenceBase> InternalReferences {
        get { return _references.Values; }
      }

      private EntityAspect _aspect;
      private Dictionary<EntityRelationLink, EntityReferenceBase> _references = new Dictionary<EntityRelationLink, EntityReferenceBase>();
    }

    #endregion

    #region IStructuralObject

    EntityGroup IStructuralObject.EntityGroup {
      get { return EntityGroup; }
    }

    bool IStructuralObject.ValidatePropertyBeforeSet(EntityProperty property, object newValue) {
      var interceptor = Entity as IPropertyValidationInterceptor;
      return interceptor != null
        ? interceptor.ValidatePropertyBeforeSet(property, newValue)
        : ValidatePropertyBeforeSet(property, newValue);
    }

    void IStructuralObject.ValidatePropertyAfterSet(EntityProperty property, object newValue) {
      var interceptor = Entity as IPropertyValidationInterceptor;
      if (interceptor != null) {
        interceptor.ValidatePropertyAfterSet(property, newValue);
      } else {
        ValidatePropertyAfterSet(property, newValue);
      }
    }

    #endregion

    #region Validation

    /// <summary>
    /// Runs the before-set verifiers of a property; false when an error should stop the set.
    /// </summary>
    public bool ValidatePropertyBeforeSet(EntityProperty property, object newValue) {
      var engine = VerifierEngine;
      if (engine == null) return true;
      var results = engine.ExecuteBeforeSet(Entity, property.Name, newValue);
      return !results.Any(vr => vr.IsError && vr.VerifierOptions.ShouldExitOnBeforeSetError);
    }

    /// <summary>
    /// Runs the after-set verifiers of a property.
    /// </summary>
    public void ValidatePropertyAfterSet(EntityProperty property, object newValue) {
      var engine = VerifierEngine;
      if (engine == null) return;
      engine.ExecuteAfterSet(Entity, property.Name);
    }

    void INotifyVerifierResults.HandleVerifierResults(IEnumerable<VerifierResult> results, VerifierExecutionModes executionMode) {
      var resultList = results.ToList();
      if (!resultList.Any()) return;
      // A new result replaces the earlier result of the same verifier.
      foreach (var vr in resultList) {
        ValidationErrors.Where(e => e.Verifier == vr.Verifier && vr.Verifier != null).ToList().ForEach(e => ValidationErrors.Remove(e));
        if (!vr.IsOk) ValidationErrors.Add(vr);
      }
    }

    IEnumerable INotifyVerifierResults.GetVerifiableChildren() {
      return EntityMetadata.ComplexTypeProperties.Select(p => GetValueRaw(p, EntityVersion.Current)).Where(v => v != null).ToList();
    }

    IEnumerable<string> INotifyVerifierResults.GetPropertyNames(VerifierResult verifierResult) {
      return GetVerifierResultPropertyNames(verifierResult);
    }

    /// <summary>
    /// The properties a verifier result is about: the property of a property verifier, else the
    /// members that trigger the verifier, else the member whose set ran it.
    /// </summary>
    internal static IEnumerable<string> GetVerifierResultPropertyNames(VerifierResult verifierResult) {
      var propertyVerifier = verifierResult.Verifier as PropertyValueVerifier;
      if (propertyVerifier != null) return new[] { propertyVerifier.PropertyName };
      var names = verifierResult.Verifier == null ? new List<string>()
        : verifierResult.Verifier.TriggerLinks.Select(tl => tl.TriggerItem.MemberName).Distinct().ToList();
      if (!names.Any() && !String.IsNullOrEmpty(verifierResult.TriggerMemberName)) names.Add(verifierResult.TriggerMemberName);
      return names;
    }

    /// <summary>
    /// Name of the pseudo property whose errors are all errors of the entity.
    /// </summary>
    internal const string AllErrors = "*";

    bool INotifyDataErrorInfo.HasErrors {
      get { return ValidationErrors.Any(vr => vr.IsError); }
    }

    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged {
      add { _errorsChanged += value; }
      remove { _errorsChanged -= value; }
    }

    IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName) {
      if (String.IsNullOrEmpty(propertyName)) {
        return ValidationErrors.Where(vr => !vr.PropertyNames.Any()).ToList();
      } else if (propertyName == AllErrors) {
        return ValidationErrors.ToList();
      }
      return ValidationErrors.Where(vr => vr.PropertyNames.Contains(propertyName)).ToList();
    }

    string IDataErrorInfo.Error {
      get {
        var errors = ValidationErrors.Where(vr => vr.IsError).ToList();
        if (!errors.Any()) return String.Empty;
        return String.Join("\n", errors.Select(vr => vr.Message).ToArray());
      }
    }

    string IDataErrorInfo.this[string columnName] {
      get {
        var errors = ((INotifyDataErrorInfo)this).GetErrors(columnName).OfType<VerifierResult>().ToList();
        return String.Join("\n", errors.Select(vr => vr.Message).ToArray());
      }
    }

    /// <summary>
    /// Raises ErrorsChanged for the properties of a validation result that was added or removed.
    /// </summary>
    internal void OnErrorsChanged(VerifierResult verifierResult) {
      var handler = _errorsChanged;
      if (handler == null) return;
      var names = verifierResult.PropertyNames.Any() ? verifierResult.PropertyNames.ToList() : new List<string> { String.Empty };
      names.ForEach(n => handler(Entity, new DataErrorsChangedEventArgs(n)));
    }

    #endregion

    public override string ToString() {
      return Entity == null ? "EntityAspect" : "EntityAspect: " + Entity.GetType().Name + " " + EntityState;
    }

    #region Fields

    private Object _entity;
    private EntityGroup _entityGroup;
    private EntityMetadata _entityMetadata;
    private EntityState _entityState;
    private EntityVersion _entityVersion;
    private SerializationContext _serializationContext;
    private int _indexInEntityGroup;
    private bool _isNullEntity;
    private bool _isPendingEntity;
    private object[] _currentValues;
    private OriginalValuesMap _originalValuesMap;
    private BackupValuesMap _proposedValuesMap;
    private List<String> _loadedNavigationPropertyNames;
    private EntityReferenceManager _referenceManager;
    private ValidationErrorsCollection _validationErrors;
    private PropertyChangedEventHandler _entityPropertyChanged;
    private EventHandler<DataErrorsChangedEventArgs> _errorsChanged;

    #endregion

    #region Serialization

    /// <summary>
    /// The current values of the entity travel with the entity's own data members; after
    /// deserialization the aspect starts from the defaults, which the entity's members then set.
    /// </summary>
    [OnDeserializing]
    internal void OnDeserializingAspect(StreamingContext context) {
      _entityVersion = EntityVersion.Current;
      _indexInEntityGroup = -1;
      _entityState = EntityState.Detached;
    }

    #endregion
  }

  /// <summary>
  /// The validation errors of an entity; adding or removing one raises the entity's ErrorsChanged.
  /// </summary>
  public class ValidationErrorsCollection : System.Collections.ObjectModel.Collection<VerifierResult> {

    internal ValidationErrorsCollection(EntityAspect aspect) {
      _aspect = aspect;
    }

    /// <summary>
    /// Replaces these errors with the errors the server found.
    /// </summary>
    public void MergeFromServer(IEnumerable<VerifierResult> serverResults) {
      Clear();
      if (serverResults == null) return;
      serverResults.ToList().ForEach(vr => Add(vr));
    }

    protected override void InsertItem(int index, VerifierResult item) {
      base.InsertItem(index, item);
      _aspect.OnErrorsChanged(item);
    }

    protected override void RemoveItem(int index) {
      var item = this[index];
      base.RemoveItem(index);
      _aspect.OnErrorsChanged(item);
    }

    protected override void ClearItems() {
      var items = this.ToList();
      base.ClearItems();
      items.ForEach(vr => _aspect.OnErrorsChanged(vr));
    }

    private EntityAspect _aspect;
  }
}
