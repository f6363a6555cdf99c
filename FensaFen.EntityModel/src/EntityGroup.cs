using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The part of an <see cref="EntityCache"/> that holds the entities of one entity type.
  /// </summary>
  /// <remarks>
  /// Groups are created through <see cref="EntityManager.GetEntityGroup(Type)"/>; a group without a
  /// cache (for example the <see cref="EntityMetadata.NullEntityGroup"/>) holds detached entities only.
  /// The group raises the entity change events and passes them on to its <see cref="EntityManager"/>.
  /// </remarks>
  public abstract class EntityGroup : IGrouping<Type, EntityAspect> {

    /// <summary>
    /// Creates the group for an entity type.
    /// </summary>
    internal static EntityGroup Create(Type entityType) {
      var groupType = typeof(EntityGroup<>).MakeGenericType(entityType);
      return (EntityGroup)Activator.CreateInstance(groupType, true);
    }

    /// <summary>
    /// Base constructor.
    /// </summary>
    protected EntityGroup(Type entityType) {
      EntityType = entityType;
      _entityCollection = new EntityCollection();
      VerificationEnabled = true;
      ChangeTrackingEnabled = true;
      PropertyInterceptionEnabled = true;
    }

    #region Properties

    /// <summary>
    /// The type of the entities in this group.
    /// </summary>
    public Type EntityType { get; private set; }

    /// <summary>
    /// The name of this group: the name of its entity type.
    /// </summary>
    public String Name {
      get { return EntityType.Name; }
    }

    /// <summary>
    /// The <see cref="EntityMetadata"/> of the group's entity type.
    /// </summary>
    public EntityMetadata EntityMetadata {
      get {
        if (_entityMetadata == null) {
          _entityMetadata = EntityMetadataStore.Instance.GetEntityMetadata(EntityType);
        }
        return _entityMetadata;
      }
    }

    /// <summary>
    /// The data properties of the entity type.
    /// </summary>
    public DataEntityPropertyCollection DataProperties {
      get { return EntityMetadata.DataProperties; }
    }

    /// <summary>
    /// The key properties of the entity type.
    /// </summary>
    public ReadOnlyCollection<DataEntityProperty> KeyProperties {
      get { return EntityMetadata.KeyProperties; }
    }

    /// <summary>
    /// The entity set name given to entities of this group that have none.
    /// </summary>
    public String DefaultEntitySetName {
      get { return EntityMetadata.DefaultEntitySetName; }
    }

    /// <summary>
    /// The cache that holds this group, if any.
    /// </summary>
    public EntityCache EntityCache { get; internal set; }

    /// <summary>
    /// The <see cref="EntityManager"/> of this group's cache, if any.
    /// </summary>
    public EntityManager EntityManager {
      get { return EntityCache == null ? null : EntityCache.EntityManager; }
    }

    /// <summary>
    /// Whether entity change events are raised for the entities of this group.
    /// </summary>
    public bool ChangeNotificationEnabled { get; set; }

    /// <summary>
    /// Whether property values are verified when they are set.
    /// </summary>
    public bool VerificationEnabled { get; set; }

    /// <summary>
    /// Whether original values are kept when property values change.
    /// </summary>
    public bool ChangeTrackingEnabled { get; set; }

    /// <summary>
    /// Whether property gets and sets run through the property interceptors.
    /// </summary>
    public bool PropertyInterceptionEnabled { get; set; }

    /// <summary>
    /// Whether this is the group of an entity type's null entities (see <see cref="EntityMetadata.NullEntityGroup"/>).
    /// </summary>
    public bool IsNullGroup { get; internal set; }

    /// <summary>
    /// The entities of exactly this type held by this group.
    /// </summary>
    internal IEnumerable<EntityAspect> LocalWrappers {
      get { return _entityCollection; }
    }

    // A group is the grouping of its own entities under its entity type (IdFixupHelper reads the cache so).
    Type IGrouping<Type, EntityAspect>.Key { get { return EntityType; } }
    IEnumerator<EntityAspect> IEnumerable<EntityAspect>.GetEnumerator() { return LocalWrappers.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return LocalWrappers.GetEnumerator(); }

    /// <summary>
    /// The entities held by this group and by the groups of its subtypes.
    /// </summary>
    internal IEnumerable<EntityAspect> Wrappers {
      get { return SelfAndSubtypeGroups.SelectMany(g => g.LocalWrappers); }
    }

    /// <summary>
    /// This group followed by the groups of the concrete subtypes of its entity type in the same
    /// manager.
    /// </summary>
    internal IEnumerable<EntityGroup> SelfAndSubtypeGroups {
      get {
        var em = EntityManager;
        if (em == null) return new EntityGroup[] { this };
        var types = EntityMetadataStore.Instance.GetSelfAndSubtypes(EntityType);
        return new EntityGroup[] { this }.Concat(types
          .Where(t => t != EntityType && !t.IsAbstract)
          .Select(t => em.GetEntityGroup(t)));
      }
    }

    /// <summary>
    /// The number of entities in this group.
    /// </summary>
    public int Count {
      get { return _entityCollection.Count; }
    }

    #endregion

    #region Events

    /// <summary>
    /// Raised before an entity of this group changes.
    /// </summary>
    public event EventHandler<EntityChangingEventArgs> EntityChanging;

    /// <summary>
    /// Raised after an entity of this group has changed.
    /// </summary>
    public event EventHandler<EntityChangedEventArgs> EntityChanged;

    /// <summary>
    /// Raised before a property of an entity of this group changes.
    /// </summary>
    public event EventHandler<EntityPropertyChangingEventArgs> EntityPropertyChanging;

    /// <summary>
    /// Raised after a property of an entity of this group has changed.
    /// </summary>
    public event EventHandler<EntityPropertyChangedEventArgs> EntityPropertyChanged;

    /// <summary>
    /// Raises <see cref="EntityChanging"/> here and on the manager; returns false when a handler cancelled.
    /// </summary>
    internal bool OnEntityChanging(EntityChangingEventArgs args) {
      if (!ChangeNotificationEnabled) return true;
      var handler = EntityChanging;
      if (handler != null) handler(this, args);
      var em = EntityManager;
      if (em != null && !args.Cancel) em.OnEntityChanging(args);
      return !args.Cancel;
    }

    /// <summary>
    /// Raises <see cref="EntityChanged"/> here and on the manager; while the manager loads
    /// entities the event waits in its queue.
    /// </summary>
    internal void OnEntityChanged(EntityChangedEventArgs args) {
      if (!ChangeNotificationEnabled) return;
      var em = EntityManager;
      Action fire = () => {
        var handler = EntityChanged;
        if (handler != null) handler(this, args);
        if (em != null) em.OnEntityChanged(args);
      };
      if (em != null && em.IsLoadingEntity) {
        em.QueuedEvents.Add(fire);
      } else {
        fire();
      }
    }

    /// <summary>
    /// Raises <see cref="EntityPropertyChanging"/>.
    /// </summary>
    internal void OnEntityPropertyChanging(EntityPropertyChangingEventArgs args) {
      if (!ChangeNotificationEnabled) return;
      var handler = EntityPropertyChanging;
      if (handler != null) handler(this, args);
    }

    /// <summary>
    /// Raises <see cref="EntityPropertyChanged"/>; while the manager loads entities the event
    /// waits in its queue.
    /// </summary>
    internal void OnEntityPropertyChanged(EntityPropertyChangedEventArgs args) {
      if (!ChangeNotificationEnabled) return;
      var em = EntityManager;
      Action fire = () => {
        var handler = EntityPropertyChanged;
        if (handler != null) handler(this, args);
      };
      if (em != null && em.IsLoadingEntity) {
        em.QueuedEvents.Add(fire);
      } else {
        fire();
      }
    }

    #endregion

    #region Entity creation, lookup, add and remove

    /// <summary>
    /// Creates a new, detached entity of this group's type, belonging to this group.
    /// </summary>
    internal EntityAspect NewEntityWrapper() {
      var entity = EntityMetadata.CreateEntity();
      var aspect = EntityAspect.Wrap(entity);
      aspect.EntityGroup = this;
      return aspect;
    }

    /// <summary>
    /// Returns the entity of this group with the given key, or null.
    /// </summary>
    internal EntityAspect FindEntityWrapper(EntityKey entityKey, bool includeDeleted) {
      foreach (var aspect in LocalWrappers) {
        if (!includeDeleted && aspect.EntityState.IsDeleted()) continue;
        if (aspect.EntityKey.Equals(entityKey)) return aspect;
      }
      return null;
    }

    /// <summary>
    /// Adds an entity being attached to the manager, in the given state.
    /// </summary>
    internal void AddAttachedEntity(EntityAspect aspect, EntityState entityState) {
      var action = entityState == EntityState.Added ? EntityAction.Add : EntityAction.AddOnAttach;
      if (!OnEntityChanging(new EntityChangingEventArgs(aspect, action))) return;
      AddEntityCore(aspect);
      aspect.ClearBackupVersion(EntityVersion.Original);
      aspect.EntityState = entityState;
      OnEntityChanged(new EntityChangedEventArgs(aspect, action));
    }

    /// <summary>
    /// Puts an entity into this group, keeping its state.
    /// </summary>
    internal void AddEntityCore(EntityAspect aspect) {
      aspect.EntityGroup = this;
      if (aspect.IndexInEntityGroup < 0) {
        _entityCollection.Add(aspect);
      }
      if (aspect.EntityState.IsDetached()) {
        aspect.EntityState = EntityState.Unchanged;
      }
    }

    /// <summary>
    /// Removes an entity from this group; it becomes Detached (it keeps this group, so it still
    /// knows its manager).
    /// </summary>
    internal void RemoveEntity(EntityAspect aspect) {
      if (aspect.IndexInEntityGroup < 0) return;
      if (!OnEntityChanging(new EntityChangingEventArgs(aspect, EntityAction.Remove))) return;
      _entityCollection.Remove(aspect);
      aspect.ClearBackupVersion(EntityVersion.Original);
      aspect.ClearBackupVersion(EntityVersion.Proposed);
      aspect.EntityState = EntityState.Detached;
      OnEntityChanged(new EntityChangedEventArgs(aspect, EntityAction.Remove));
    }

    /// <summary>
    /// Merges an entity that came back from a query: new entities join the group unchanged,
    /// cached ones take the fetched values as the merge strategy allows.
    /// </summary>
    internal EntityAspect LoadEntity(EntityAspect sourceWrapper, MergeStrategy mergeStrategy, out bool aChangeOccurred) {
      var targetWrapper = FindEntityWrapper(sourceWrapper.EntityKey, true);
      if (targetWrapper == null) {
        sourceWrapper.ClearBackupVersion(EntityVersion.Original);
        sourceWrapper.EntityState = EntityState.Detached;
        AddEntityCore(sourceWrapper);
        aChangeOccurred = true;
        OnEntityChanged(new EntityChangedEventArgs(sourceWrapper, EntityAction.AddOnQuery));
        return sourceWrapper;
      }
      if (targetWrapper == sourceWrapper) {
        aChangeOccurred = false;
        return targetWrapper;
      }
      var state = targetWrapper.EntityState;
      var isUnchanged = state.IsUnchanged();
      aChangeOccurred = false;
      switch (mergeStrategy) {
        case MergeStrategy.OverwriteChanges:
          aChangeOccurred = true;
          break;
        case MergeStrategy.PreserveChanges:
          aChangeOccurred = isUnchanged && !targetWrapper.AreEqualTo(sourceWrapper);
          break;
        case MergeStrategy.PreserveChangesUnlessOriginalObsolete:
          aChangeOccurred = isUnchanged
            ? !targetWrapper.AreEqualTo(sourceWrapper)
            : !targetWrapper.OriginalEquals(sourceWrapper);
          break;
        case MergeStrategy.PreserveChangesUpdateOriginal:
          if (isUnchanged) {
            aChangeOccurred = !targetWrapper.AreEqualTo(sourceWrapper);
          } else if (!state.IsAdded()) {
            targetWrapper.ReplaceOriginal(sourceWrapper);
            OnEntityChanged(new EntityChangedEventArgs(targetWrapper, EntityAction.ChangeOriginal));
          }
          return targetWrapper;
      }
      if (aChangeOccurred) {
        targetWrapper.ReplaceCurrentOnLoad(sourceWrapper);
        if (!state.IsUnchanged()) targetWrapper.EntityState = EntityState.Unchanged;
        targetWrapper.FirePropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(String.Empty));
        OnEntityChanged(new EntityChangedEventArgs(targetWrapper, EntityAction.ChangeCurrentAndOriginal));
      }
      return targetWrapper;
    }

    /// <summary>
    /// Merges an entity imported from another cache (see <see cref="EntityCacheState"/>): new entities
    /// join the group in their own state, cached ones take the imported values and state as the merge
    /// strategy allows.
    /// </summary>
    internal EntityAspect ImportEntity(EntityAspect sourceWrapper, MergeStrategy mergeStrategy, out bool aChangeOccurred) {
      var targetWrapper = FindEntityWrapper(sourceWrapper.EntityKey, true);
      if (targetWrapper == null) {
        var sourceState = sourceWrapper.EntityState;
        AddEntityCore(sourceWrapper);
        sourceWrapper.EntityState = sourceState.IsDetached() ? EntityState.Unchanged : sourceState;
        aChangeOccurred = true;
        OnEntityChanged(new EntityChangedEventArgs(sourceWrapper, EntityAction.AddOnImport));
        return sourceWrapper;
      }
      if (targetWrapper == sourceWrapper) {
        aChangeOccurred = false;
        return targetWrapper;
      }
      var isUnchanged = targetWrapper.EntityState.IsUnchanged();
      switch (mergeStrategy) {
        case MergeStrategy.OverwriteChanges:
          aChangeOccurred = true;
          break;
        case MergeStrategy.PreserveChanges:
          aChangeOccurred = isUnchanged;
          break;
        case MergeStrategy.PreserveChangesUnlessOriginalObsolete:
          aChangeOccurred = isUnchanged || !targetWrapper.OriginalEquals(sourceWrapper);
          break;
        case MergeStrategy.PreserveChangesUpdateOriginal:
          if (isUnchanged) {
            aChangeOccurred = true;
          } else {
            targetWrapper.ReplaceOriginal(sourceWrapper);
            aChangeOccurred = false;
            OnEntityChanged(new EntityChangedEventArgs(targetWrapper, EntityAction.ChangeOriginal));
            return targetWrapper;
          }
          break;
        default:
          aChangeOccurred = false;
          break;
      }
      if (aChangeOccurred) {
        var newState = sourceWrapper.EntityState;
        targetWrapper.ReplaceAll(sourceWrapper);
        targetWrapper.EntityState = newState.IsDetached() ? EntityState.Unchanged : newState;
        targetWrapper.FirePropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(String.Empty));
        OnEntityChanged(new EntityChangedEventArgs(targetWrapper, EntityAction.ChangeCurrentAndOriginal));
      }
      return targetWrapper;
    }

    #endregion

    #region Change tracking

    /// <summary>
    /// Accepts the changes of every entity of this group.
    /// </summary>
    public void AcceptChanges() {
      LocalWrappers.Where(w => w.EntityState.IsAddedOrModifiedOrDeleted()).ToList().ForEach(w => w.AcceptChanges());
    }

    /// <summary>
    /// Rejects the changes of every entity of this group.
    /// </summary>
    public void RejectChanges() {
      LocalWrappers.Where(w => w.EntityState.IsAddedOrModifiedOrDeleted()).ToList().ForEach(w => w.RejectChanges());
    }

    /// <summary>
    /// Whether any entity of this group is added, modified or deleted.
    /// </summary>
    public bool HasChanges() {
      return LocalWrappers.Any(w => w.EntityState.IsAddedOrModifiedOrDeleted());
    }

    /// <summary>
    /// A copy of this group, with copies of its entities, belonging to no cache.
    /// </summary>
    public EntityGroup Clone() {
      var clone = Create(EntityType);
      clone.VerificationEnabled = VerificationEnabled;
      clone.ChangeTrackingEnabled = ChangeTrackingEnabled;
      clone.PropertyInterceptionEnabled = PropertyInterceptionEnabled;
      clone.ChangeNotificationEnabled = ChangeNotificationEnabled;
      LocalWrappers.ToList().ForEach(w => {
        var cw = w.CloneCore();
        cw.IndexInEntityGroup = -1;
        var state = w.EntityState;
        clone.AddEntityCore(cw);
        cw.EntityState = state;
      });
      return clone;
    }

    #endregion

    public override string ToString() {
      return "EntityGroup: " + EntityType.Name + " (" + Count + ")";
    }

    private EntityCollection _entityCollection;
    private EntityMetadata _entityMetadata;
  }

  /// <summary>
  /// The <see cref="EntityGroup"/> of the entities of type T.
  /// </summary>
  /// <typeparam name="T">The entity type.</typeparam>
  public class EntityGroup<T> : EntityGroup where T : class {

    /// <summary>
    /// Groups are created by the <see cref="EntityManager"/>.
    /// </summary>
    internal EntityGroup()
      : base(typeof(T)) {
    }
  }
}
