using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// State information related to an <see cref="EntityManager.SaveChanges"/>, <see cref="EntityManager.BeginSaveChanges"/>
  /// or <see cref="EntityManager.BeginSaveChangesAsync"/> operation.
  /// </summary>
  [DataContract]
  public partial class SaveWorkState {
    [DataMember]
    internal List<EntityKey> _entityKeysExcludedFromRefetch;
    [DataMember]
    internal List<EntityKey> _entityKeysForManyToManyRelations;
    EntityServerFault _fault;
    IList<EntityAspect> _entityWrappers;
    IEnumerable<IGrouping<Type, EntityAspect>> _entityWrappersGroupedByType;
    List<EntityAspect> _entityWrappersSaved;
    SaveStatus _saveStatus;
    EntityManagerSaveException _exception;
    SaveResult _saveResult;
    HashSet<object> _entitiesSet;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="em">EntityManager</param>
    /// <param name="entities">Entities to consider during the save. Optional.</param>
    /// <param name="saveOptions">Save options. Optional.</param>
    public SaveWorkState(EntityManager em, IEnumerable entities, SaveOptions saveOptions) {
      EntityManager = em;
      SessionBundle = em.SessionBundle;
      SaveStatus = SaveStatus.Incomplete;

      DataSourceResolver = em.DataSourceResolver;
      // Runs before GetChangedWrappers, so the options are already set if that call throws for
      // missing many-to-many entities.
      UpdateSaveOptions(em, entities, saveOptions);

      // get info for entity wrappers.
      EntityWrappers = GetChangedWrappers(em, entities).ToList();

      // entity wrappers that need to be refetched after save. Currently only deletes and key changes need 'refetching' afterwards
      // because others products of a save( e.g. refreshed db genered column values) have already been incorporated into the
      // saved entity.
      EntityWrappersWithKeyChange = new List<EntityAspect>();

      foreach (var ew in EntityWrappers) {
        var ieo = ew as IEditableObject;
        // Commits pending edits before the save so that EntityState and key changes reflect the
        // edited values.
        if (ieo != null) ieo.EndEdit();

        // Deleted entities and entities with changed keys are refetched after the save. Other
        // server-generated values have already been merged into the saved entity.
        if (ew.EntityState == EntityState.Deleted || ew.EntityKeyHasChanged) {
          EntityWrappersWithKeyChange.Add(ew);
        }
      }
    }

    /// <summary>
    /// Only for use when faking a save.
    /// </summary>
    /// <param name="entityWrappersSaved"></param>
    /// <param name="status"></param>
    /// <param name="exception"></param>
    [Obsolete("For Faking only, not obsolete")]
    internal SaveWorkState(
      IEnumerable entityWrappersSaved = null,
      SaveStatus status = SaveStatus.Normal,
      Exception exception = null
    ) {
      // A null argument is treated as an empty list, so EntityWrappersSaved is never null here.
      _entityWrappersSaved = EntityAspect.WrapAll(entityWrappersSaved ?? new object[0]).ToList();
      SaveStatus = status;
      // Runs after SaveStatus is assigned because setting SaveStatus can clear the exception. A
      // cancelled exception then changes the status to Cancelled.
      CoerceAndSetException(exception);
    }

    internal void UpdateFrom(SaveWorkState saveWorkState) {
      // Copies the cached grouping together with the wrapper list so the grouping stays consistent
      // with that list.
      _entityWrappers = saveWorkState._entityWrappers;
      _entityWrappersGroupedByType = saveWorkState._entityWrappersGroupedByType;
      _entityWrappersSaved = saveWorkState._entityWrappersSaved;
    }
 
    void UpdateSaveOptions(EntityManager em, IEnumerable entities, SaveOptions saveOptions) {
      if (saveOptions != null) {
        SaveOptions = saveOptions;
      } else {
        if (entities != null) {
          // only use smart default if client has not explicitly set SaveOptions.
          SaveOptions = new SaveOptions(em.DefaultSaveOptions);
          // For an explicit entity list, when the manager holds store-generated temp ids, only
          // the temp ids of the listed entities are fixed up. The other default options are
          // copied, so em.DefaultSaveOptions is not modified.
          SaveOptions.FixupTempIds = em.AnyStoreGeneratedTempIds ? FixupTempIds.InSaveListOnly : FixupTempIds.None;
        } else {
          // With no entity list and no options, the manager's own SaveOptions instance is shared,
          // not copied.
          SaveOptions = em.DefaultSaveOptions;
        }
      }
    }

    internal SaveWorkState DeepClone() {
      try {
        var stream = new MemoryStream();
        SerializationFns.Save(this, stream, false, null, true);
        stream.Position = 0;
        // The thread is marked as deserializing only after Save has finished. Save runs
        // OnSerializing and OnSerialized, and OnSerialized resets this value to null.
        SerializationContext.ThreadLocalValue = SerializationContext.Deserializing;
        var newSaveState = (SaveWorkState)SerializationFns.Restore(GetType(), stream, true, null, true);
        return newSaveState;
      } finally {
        // Always clears the thread-local context, even if Save or Restore throws, so later work on
        // this thread is not treated as deserialization.
        SerializationContext.ThreadLocalValue = null;
      }
    }
 
    internal SaveWorkState TestSerialization() {
      try {
        var stream = new MemoryStream();
        SerializationFns.Save(this, stream, false, null, true);
        stream.Position = 0;
        SerializationContext.ThreadLocalValue = SerializationContext.Deserializing;
        var newSaveState = (SaveWorkState)SerializationFns.Restore(GetType(), stream, true, null, true);
        return newSaveState;
      } finally {
        SerializationContext.ThreadLocalValue = null;
      }
    }

    #region public and internal properties

    internal EntityManager EntityManager { get; private set; }

    internal IList<EntityAspect> EntityWrappers {
      get {
        return _entityWrappers;
      }
      set {
        _entityWrappers = value;
        // Clears the cached grouping so the next read of EntityWrappersGroupedByType regroups the
        // new list.
        _entityWrappersGroupedByType = null;
      }
    }

    [DataMember]
    internal List<Object> EntitiesToSerialize {
      // POCO aspects are serialized as the aspect itself. All other wrappers are serialized as
      // their entity and wrapped again by the setter on deserialization.
      get { return EntityWrappers.Select(w => (w is PocoEntityAspect) ? w : w.Entity).ToList(); }
      set { EntityWrappers = value.Select(o => (o is PocoEntityAspect) ? (EntityAspect)o : EntityAspect.Wrap(o)).ToList(); }
    }
    
    // returns memoized groups based on current value of _entityWrappers, any changes to _entityWrappers
    // will recalculate this value.
    internal IEnumerable<IGrouping<Type, EntityAspect>> EntityWrappersGroupedByType {
      get {
        if (_entityWrappersGroupedByType == null) {
          // ToList so can cache one enumeration as frequently referenced.
          _entityWrappersGroupedByType = EntityWrappers.GroupBy(ew => ew.Entity.GetType()).ToList();
        }
        return _entityWrappersGroupedByType;
      }
    }
    internal void RemoveWrappers(Type t) {
      // Matches the exact runtime type only, so entities of subtypes of t are kept.
      this.EntityWrappers = this.EntityWrappers.Where(w => w.Entity.GetType() != t).ToList();
    }

    [DataMember]
    internal DataSourceResolver DataSourceResolver { get; set; }
    [DataMember]
    internal SessionBundle SessionBundle { get; set; }
    [DataMember]
    internal SaveOptions SaveOptions { get; set; }
    [DataMember]
    internal UniqueIdCollection TempIds { get; set; }
    [DataMember]
    internal UniqueIdMap TempIdMap { get; set; }

    internal List<EntityAspect> EntityWrappersSaved {
      get {
        if (_entityWrappersSaved == null) {
          _entityWrappersSaved = new List<EntityAspect>();
        }
        return _entityWrappersSaved;
      }
    }

    [DataMember]
    internal IList<EntityAspect> EntityWrappersWithKeyChange { get; set; }

    internal List<EntityKey> EntityKeysExcludedFromRefetch {
      get {
        if (_entityKeysExcludedFromRefetch == null) {
          _entityKeysExcludedFromRefetch = new List<EntityKey>();
        }
        return _entityKeysExcludedFromRefetch;
      }
    }

    internal List<EntityKey> EntityKeysForManyToManyRelations {
      get {
        if (_entityKeysForManyToManyRelations == null) {
          _entityKeysForManyToManyRelations = new List<EntityKey>();
        }
        return _entityKeysForManyToManyRelations;
      }
    }

    [DataMember]
    internal List<EntityAspect> EntityWrappersWithErrors { get; set; }

    internal EntityManagerSaveException Exception {
      get { return _exception; }
    }

    internal void UpdateFromEntityManager(EntityManager entityManager) {
      this.EntityManager = entityManager;
      EntityWrappers = GetChangedWrappers(EntityManager, null).ToList();

      // capture any newly generated tempIds not transmitted from server
      TempIds = new UniqueIdCollection(EntityManager.TempIds);
      // After this point, queries on the manager read the cache only and do not go to the data
      // source.
      EntityManager.DefaultQueryStrategy = QueryStrategy.CacheOnly;
    }

    internal void UpdateException(EntityManager entityManager) {
      if (_exception != null && EntityWrappersWithErrors != null) {
        _exception.EntitiesWithErrors =
          EntityWrappersWithErrors.Select(ew => entityManager.FindEntity(ew.EntityKey, true)).Where(o => o != null).ToList();
      }
    }

    internal void CoerceAndSetException(Exception e) {
      if (e == null) {
        _exception = null;
        return;
      } else if (e is EntityManagerSaveException) {
        _exception = (EntityManagerSaveException)e;
      } else {
        _exception = new EntityManagerSaveException(e);
      }
      _exception.OperationType = PersistenceOperation.Save;
      // A cancelled save is reported only through SaveStatus. Callers never receive an exception
      // for it.
      if (_exception.Cancelled) {
        // tag it as one ... the returned exception will always be null for a save cancel
        SaveStatus = SaveStatus.Cancelled;
        _exception = null;
      }
    }

    /// <summary>
    /// Order = 1 makes this member serialize after the unordered members, including SaveStatus. Its
    /// setter then calls CoerceAndSetException, which can override the status with Cancelled.
    /// </summary>
    [DataMember(Order = 1)]
    internal EntityServerFault Fault {
      get {
        if (_fault == null) {
          // No fault is created while there is no exception. A fault is created only once and then
          // reused.
          if (Exception == null) return null;

          _fault = new EntityServerFault(Exception);
        }
        return _fault;
      }
      set {
        _fault = value;
        if (_fault != null) {
          // Recreates the client-side exception from the fault. A cancelled fault leaves
          // SaveStatus as Cancelled and the exception as null.
          CoerceAndSetException(_fault.ToException());
        }
      }
    }

    [DataMember]
    internal SaveStatus SaveStatus {
      get {
        return _saveStatus;
      }
      set {
        // Setting any status other than ExceptionHandled drops the stored exception. Set the
        // status before calling CoerceAndSetException, or the exception is lost.
        _saveStatus = value;
        if (_saveStatus != SaveStatus.ExceptionHandled) {
          _exception = null;
        }
      }
    }

    internal bool CompletedNormally {
      get {
        // Counts a save that had nothing to do as a normal completion.
        return SaveStatus == SaveStatus.Normal || SaveStatus.WasNoOperation();
      }
    }

    internal SaveResult SaveResult {
      get {
        if (_saveResult == null) {
          // A status of None yields no result. Once created, the result is cached and is not
          // rebuilt if the status changes later.
          if (SaveStatus == SaveStatus.None) return null;
          _saveResult = new SaveResult(this);
        }
        return _saveResult;
      }
    }

    #endregion

    #region helper methods

    IEnumerable<EntityAspect> GetChangedWrappers(EntityManager em, IEnumerable entities) {
      // With no entity list, every added, modified or deleted entity in the cache is saved, along
      // with every entity that has pending many-to-many changes.
      if (entities == null) {
        return
          from g in em.EntityCache.EntityGroups
          from e in g.LocalWrappers
          where (e.EntityState.IsAddedOrModifiedOrDeleted() ||
            (e.ManyToManyChangeMap != null && ! e.ManyToManyChangeMap.IsEmpty()))
          select e;
      }

      var entityWrapperList = EntityAspect.WrapAll(entities);
      var m2mEntities = entityWrapperList
        .Where(e => e.ManyToManyChangeMap != null && !e.ManyToManyChangeMap.IsEmpty())
        .ToList();
      if (m2mEntities.Any()) {
        var relatedMapEntities = m2mEntities
          .SelectMany(w => w.ManyToManyChangeMap.Values.SelectMany(memos => memos))
          .Select(memo => memo.Entity);
        var relatedWrappers = EntityAspect.WrapAll(relatedMapEntities).ToHashSet();
        // Every entity on the other side of a pending many-to-many change must be in the save
        // list. For example, if A links to B but only A is passed, the save throws and lists B's
        // key.
        var missingEntities = relatedWrappers.Except(entityWrapperList);
        if (missingEntities.Any())
          throw new EntityManagerSaveException(
            "The following many to many related entities must be included in the SaveChanges list and were not: " +
            missingEntities.Select(w => w.EntityKey).ToAggregateString(", "),
            null, missingEntities.Cast<Object>().ToList()) 
            { FailureType = PersistenceFailure.Other};
      }
      // Entities in the list that have no changes are skipped. This happens only after the
      // many-to-many check has passed.
      return entityWrapperList.Where(e => e.EntityState.IsAddedOrModifiedOrDeleted() ||
            (e.ManyToManyChangeMap != null && !e.ManyToManyChangeMap.IsEmpty()));
    }

    [OnSerializing]
    internal void OnSerializing(StreamingContext context) {
      // Builds the set of entities this save owns so the predicate below can limit the object
      // graph to them. Entities that are only reachable through navigation properties are left out
      // of the serialized state.
      _entitiesSet = new HashSet<object>(_entityWrappers.Select(w => w.Entity));
      // Replaces any context already set on this thread. OnSerialized clears it again, so
      // serialization must run on the same thread that called this.
      SerializationContext.SetSerializationPredicate(o => _entitiesSet.Contains(o.Object));
    }

    /// <summary>
    /// An EventWaitHandle that should be set when this SaveState completes serialization.
    /// Typicall this EventWaitHandle is used to synchonize with a calling
    /// asynchronous save.
    /// </summary>
    public EventWaitHandle SerializationCompletedHandle { get; set; }

    [OnSerialized]
    internal void OnSerialized(StreamingContext context) {
      _entitiesSet = null;
      // Clears the thread-local context that OnSerializing set. Without this, the entity predicate
      // would keep filtering every later serialization on this thread.
      SerializationContext.ThreadLocalValue = null;
      // Lets a waiting asynchronous save continue once the state has been fully written. The
      // handle is set only when the caller supplied one.
      if (SerializationCompletedHandle != null)
        SerializationCompletedHandle.Set();

    }

    #endregion
  }

  /// <summary>
  /// Used in combination with an object level serialization graph predicate for more precise serialization control.
  /// </summary>
  public class ObjectWithContext {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="context"></param>
    public ObjectWithContext(Object obj, Object context) {
      this.Object = obj;
      this.Context = context;
    }

    /// <summary>
    /// Object being serialized.
    /// </summary>
    /// <value>Object being serialized</value>
    public Object Object { get; private set; }

    /// <summary>
    /// Context supplied in call to <see cref="EntityAspect.Wrap" />
    /// </summary>
    /// <value>Context supplied in call to <see cref="EntityAspect.Wrap" /></value>
    public Object Context { get; private set; }
  }

  /// <summary>
  /// Shared internal context used to control serialization on a single thread at a time. This class is thread-safe through the use of a static
  /// ThreadLocal variable.
  /// </summary>
  public class SerializationContext {
    /// <summary>
    /// Provides a thread local instance.
    /// </summary>
    [ThreadStatic]
    public static SerializationContext ThreadLocalValue;

    /// <summary>
    /// Sets the thread-local serialization context to one that will cause serialization to be delegated to the selected serialization predicate.
    /// </summary>
    /// <param name="shouldSerializePredicate"></param>
    public static void SetSerializationPredicate(Predicate<ObjectWithContext> shouldSerializePredicate) {
      // Creates a new context for each call, so the shared static Serializing instance never
      // carries a predicate.
      ThreadLocalValue = new SerializationContext(SerializationState.Serializing) { ShouldSerializePredicate = shouldSerializePredicate };
    }

    /// <summary>
    /// Clones a SerializationContext
    /// </summary>
    /// <param name="context"></param>
    public SerializationContext(SerializationContext context) {
      State = context.State;
      ShouldSerializePredicate = context.ShouldSerializePredicate;
    }

    SerializationContext(SerializationState state) {
      State = state;
    }

    /// <summary>
    /// Serialization permission for static cases.
    /// </summary>
    public static SerializationContext Serializing = new SerializationContext(SerializationState.Serializing);

    /// <summary>
    /// Serialization permission for deserialization cases.
    /// </summary>
    public static SerializationContext Deserializing = new SerializationContext(SerializationState.Deserializing);

    /// <summary>
    /// Serialization permission for materialization cases.
    /// </summary>
    public static SerializationContext Materializing = new SerializationContext(SerializationState.Materializing);
    
    /// <summary>
    /// Serialization permission for save cases.
    /// </summary>
    public static SerializationContext Saving = new SerializationContext(SerializationState.Saving);

    /// <summary>
    /// Serialization <see cref="SerializationState" />
    /// </summary>
    /// <value>Serialization <see cref="SerializationState" /></value>
    public SerializationState State { get; private set; }

    /// <summary>
    /// Serialization predicate to use in conjunction with other serialization controls.
    /// </summary>
    public Predicate<ObjectWithContext> ShouldSerializePredicate { get; private set; }

    /// <summary>
    /// Will an object be serialized in this environment. If this context has the state 'Serializing' then
    /// the ShouldSerialize predicate will be used to determine whether an object should or should not be serialized.
    /// </summary>
    public bool IsSerializing { get { return State == SerializationState.Serializing; } }

    /// <summary>
    /// Will an object be deserialized in this environment.
    /// </summary>
    public bool IsDeserializing { get { return State == SerializationState.Deserializing; } }
    /// <summary>
    /// Will an object be materialized in this environment.
    /// </summary>
    public bool IsMaterializing { get { return State == SerializationState.Materializing; } }

    /// <summary>
    /// Whether we are currently saving.
    /// </summary>
    public bool IsSaving { get { return State == SerializationState.Saving; } }
  }
}
