using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.EntityModel.Security;
using FensaFen.EntityModel.Validation;

namespace FensaFen.EntityModel {
  #region SaveWorkState

  /// <summary>
  ///   Represents the state of working with an <see cref="EntityManager" />'s <see cref="EntityManager.EntityCache" /> before and after a Save.
  /// </summary>
  /// <remarks>
  ///   Derived from SaveWorkState where the Server side datacontext is interacted with.
  /// </remarks>
  [DataContract]
  public class SaveWorkState {

    private IList<EntityWrapper> _entityWrappers;
    private IEnumerable<IGrouping<Type, EntityWrapper>> _entityWrappersGroupedByType;
    private EntityManagerSaveException _exception;

    /// <remarks>
    /// This constructor is only visible so that tests can produces fakes.
    /// Subclasses can still use this constructor to help masquerade as the
    /// subclassed type.
    /// </remarks>
    /// 
    /// <param name="em"></param>
    /// <param name="entities"></param>
    /// <param name="saveOptions"></param>
    public SaveWorkState(EntityManager em, IEnumerable entities, SaveOptions saveOptions) {
      EntityManager = em;
      SessionBundle = em.SessionBundle;
      // Incomplete keeps SaveResult null until a final status is set.
      SaveStatus = SaveStatus.Incomplete;
      DataSourceResolver = em.DataSourceResolver;
      UpdateSaveOptions(em, entities, saveOptions);
      // let exception propagate, if any
      EntityWrappers = GetChangedWrappers(em, entities).ToList();
      EntityWrappersWithKeyChange = new List<EntityWrapper>();
      foreach (var w in EntityWrappers) {
        // Tell entity that we're done modifying.  This gets the entity out of the
        // temporary edit state that happens when PreSave runs for validation.  Note: the edit start
        // is done within the PostSave.
        var iedit = w as IEditableObject;
        // Ends the edit begun during PreSave validation so the entity leaves its temporary edit
        // state before it is wrapped for sending.
        if (iedit != null) {
          iedit.EndEdit();
        }
        // Deleted entities are listed with key changes because both must be detached and
        // reattached after the save to refetch non-serialized values.
        if (w.EntityState == EntityState.Deleted || w.EntityKeyHasChanged)
          EntityWrappersWithKeyChange.Add(w);
      }
    }

    [Obsolete("For Faking only, not obsolete")]
    internal SaveWorkState(IEnumerable entityWrappersSaved = null, SaveStatus status = SaveStatus.Normal, Exception exception = null) {
      // A null argument becomes an empty list, so fakes never hold a null saved-wrapper list.
      _entityWrappersSaved = EntityWrapper.WrapAll(entityWrappersSaved ?? new object[0]).ToList();
      SaveStatus = status;
      // Set after SaveStatus, because the SaveStatus setter clears the exception unless the status
      // is ExceptionHandled.
      CoerceAndSetException(exception);
    }

    internal void UpdateFrom(SaveWorkState saveWorkState) {
      // Copies references only; both instances then share the same wrapper lists.
      _entityWrappers = saveWorkState._entityWrappers;
      _entityWrappersGroupedByType = saveWorkState._entityWrappersGroupedByType;
      _entityWrappersSaved = saveWorkState._entityWrappersSaved;
    }

    private void UpdateSaveOptions(EntityManager em, IEnumerable entities, SaveOptions saveOptions) {
      if (saveOptions != null) {
        SaveOptions = saveOptions;
      } else {
        // A given entity list means a partial save: options are copied rather than shared so
        // FixupTempIds can change without touching the manager's defaults.
        if (entities != null) {
          SaveOptions = new SaveOptions(em.DefaultSaveOptions);
          // passing in entities implies 'partial save mode'
          SaveOptions.FixupTempIds = em.AnyStoreGeneratedTempIds ? FixupTempIds.InSaveListOnly : FixupTempIds.None;
        } else {
          SaveOptions = em.DefaultSaveOptions;
        }
      }
    }

    internal SaveWorkState DeepClone() {
      try {
        var ms = new MemoryStream();
        // Round-trip through a memory stream gives a copy with no shared references; closeOnExit
        // false keeps ms open for reading back.
        SerializationFns.Save(this, ms, false);
        ms.Position = 0;
        // Set again because the OnSerialized callback clears the thread value after Save returns.
        SerializationContext.ThreadLocalValue = SerializationContext.Deserializing;
        var sws = (SaveWorkState)SerializationFns.Restore(this.GetType(), ms, true);
        return sws;
      } finally {
        SerializationContext.ThreadLocalValue = null;
      }
    }

    // should do nothing - for debugging
    internal SaveWorkState TestSerialization() {
      try {
        var ms = new MemoryStream();
        SerializationFns.Save(this, ms, false);
        ms.Position = 0;
        SerializationContext.ThreadLocalValue = SerializationContext.Deserializing;
        var sws = (SaveWorkState)SerializationFns.Restore(this.GetType(), ms, true);
        return sws;
      } finally {
        SerializationContext.ThreadLocalValue = null;
      }
    }

    /// <summary>
    /// The <see cref="EntityManager" /> that this object belongs to.
    /// </summary>
    internal EntityManager EntityManager { get; private set; }

    internal IList<EntityWrapper> EntityWrappers {
      get { return _entityWrappers; }
      set {
        // Any replacement drops the cached grouping so EntityWrappersGroupedByType is rebuilt from
        // the new list.
        _entityWrappers = value;
        _entityWrappersGroupedByType = null;
      }
    }

    /// <summary>
    /// The set of entities to serialize.
    /// </summary>
    [DataMember]
    internal List<object> EntitiesToSerialize {
      // POCO wrappers are serialized as wrappers, other entities as the bare entity; the setter
      // rewraps either form.
      get { return EntityWrappers.Select(w => w is PocoEntityWrapper ? w : w.Entity).ToList(); }
      set { EntityWrappers = EntityWrapper.WrapAll(value).ToList(); }
    }

    internal IEnumerable<IGrouping<Type, EntityWrapper>> EntityWrappersGroupedByType {
      get {
        if (_entityWrappersGroupedByType == null) {
          // Built lazily and cached as a list so repeated reads don't regroup; an empty wrapper
          // list gives no groups.
          _entityWrappersGroupedByType = EntityWrappers.GroupBy(ew => ew.Entity.GetType()).ToList();
        }
        return _entityWrappersGroupedByType;
      }
    }

    internal void RemoveWrappers(Type t) {
      // Goes through the setter so the cached grouping is invalidated.
      EntityWrappers = EntityWrappers.Where(w => w.Entity.GetType() != t).ToList();
    }

    /// <summary>
    /// <see cref="FensaFen.EntityModel.DataSourceResolver" /> that is used by EntityManager to create DataSource on demand.
    /// </summary>
    [DataMember]
    internal DataSourceResolver DataSourceResolver { get; set; }

    [DataMember]
    internal SessionBundle SessionBundle { get; set; }

    [DataMember]
    internal SaveOptions SaveOptions { get; set; }

    [DataMember]
    internal UniqueIdCollection TempIds { get; set; }

    /// <summary>
    /// When Saving - these are the generated Permanent Ids created from TempIds
    /// Up to and including PreSaveCallback, these are still null.
    /// </summary>
    [DataMember]
    internal UniqueIdMap TempIdMap { get; set; }

    private List<EntityWrapper> _entityWrappersSaved;

    /// <summary>
    /// The subset of the <see cref="EntityWrappers" /> that were actually submitted in the save bundle.
    /// </summary>
    internal List<EntityWrapper> EntityWrappersSaved {
      get {
        // Created on first read so callers can always add to it without a null check; the field is
        // not a data member, so it is lost in a round trip.
        if (_entityWrappersSaved == null) {
          _entityWrappersSaved = new List<EntityWrapper>();
        }
        return _entityWrappersSaved;
      }
    }

    /// <summary>
    /// List of entities that had an Entity Key Change and entities that was deleted.
    /// The latter may not have had their key changed, but for refecthing non-serialized
    /// info like row-concurrency and fk values - it's the same thing as if we were adding
    /// new entities back into the EntityManager after a save.
    /// After the save, the Entities referred to in this list are detached and then reattached
    /// with a new key.
    /// </summary>
    [DataMember]
    internal IList<EntityWrapper> EntityWrappersWithKeyChange { get; set; }

    /// <summary>
    /// Backing lists are the data members so serialization carries them even though readers use the
    /// lazy properties below.
    /// </summary>
    [DataMember]
    internal List<EntityKey> _entityKeysExcludedFromRefetch;

    /// <summary>
    /// Only used during SaveOnServer and final stage in SaveOnClient.
    /// </summary>
    internal List<EntityKey> EntityKeysExcludedFromRefetch {
      get {
        if (_entityKeysExcludedFromRefetch == null) {
          _entityKeysExcludedFromRefetch = new List<EntityKey>();
        }
        return _entityKeysExcludedFromRefetch;
      }
    }

    [DataMember]
    internal List<EntityKey> _entityKeysForManyToManyRelations;

    /// <summary>
    /// Entity Keys that are required for an Entity to refetch itself for changes completely.
    /// </summary>
    internal List<EntityKey> EntityKeysForManyToManyRelations {
      get {
        if (_entityKeysForManyToManyRelations == null) {
          _entityKeysForManyToManyRelations = new List<EntityKey>();
        }
        return _entityKeysForManyToManyRelations;
      }
    }

    /// <summary>
    /// Used by the PostSaveComplete callback
    /// </summary>
    [DataMember]
    internal List<EntityWrapper> EntityWrappersWithErrors { get; set; }

    // For error handling
    internal EntityManagerSaveException Exception {
      get { return _exception; }
    }

    internal void UpdateFromEntityManager(EntityManager entityManager) {
      EntityManager = entityManager;
      EntityWrappers = GetChangedWrappers(this.EntityManager, null).ToList();
      TempIds = new UniqueIdCollection(EntityManager.TempIds);
      // Set this to 'CacheOnly' in PostSave to make sure that we never query.
      EntityManager.DefaultQueryStrategy = QueryStrategy.CacheOnly;
    }

    internal void UpdateException(EntityManager entityManager) {
      if (_exception != null) {
        if (EntityWrappersWithErrors != null) {
          // Keys are resolved against the given manager and entities it cannot find are dropped,
          // so EntitiesWithErrors holds only local entities.
          _exception.EntitiesWithErrors = EntityWrappersWithErrors
            .Select(ew => entityManager.FindEntity(ew.EntityKey, true))
            .Where(o => o != null)
            .ToList();
        }
      }
    }

    /// <summary>
    /// Any exception is wrapped as a save exception; a cancelled one is turned into
    /// SaveStatus.Cancelled and not kept as an error.
    /// </summary>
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
      if (_exception.Cancelled) {
        SaveStatus = SaveStatus.Cancelled;
        // Cleared after setting SaveStatus, which would clear it anyway since Cancelled is not
        // ExceptionHandled.
        _exception = null;
      }
    }

    EntityServerFault _fault;

    /// <summary>
    /// Keep the EntityException on the server.
    /// </summary>
    [DataMember(Order = 1)]
    internal EntityServerFault Fault {
      get {
        if (_fault == null) {
          // With no exception no fault is created, so a normal result sends a null fault; once
          // built it is cached even if the exception changes.
          if (Exception == null) return null;
          _fault = new EntityServerFault(Exception);
        }
        return _fault;
      }
      set {
        _fault = value;
        if (_fault != null) {
          CoerceAndSetException(_fault.ToException());
        }
      }
    }

    private SaveStatus _saveStatus;

    /// <summary>
    /// Current state of ths save operation
    /// </summary>
    [DataMember]
    internal SaveStatus SaveStatus {
      get { return _saveStatus; }
      set {
        _saveStatus = value;
        // Setting any status other than ExceptionHandled discards the stored exception, so status
        // must be set before the exception, not after.
        if (_saveStatus != SaveStatus.ExceptionHandled) {
          // if exception was handled - then don't null it out so caller of save can get the info
          _exception = null;
        }
      }

    }

    /// <summary>
    /// Returns whether the save was successful in every way, regardless of whether any changes were even submitted.
    /// </summary>
    internal bool CompletedNormally {
      get { return SaveStatus == SaveStatus.Normal || SaveStatus.WasNoOperation(); }
    }

    private SaveResult _saveResult;

    internal SaveResult SaveResult {
      get {
        if (_saveResult == null) {
          // No result until a final status exists; once created it is cached and not rebuilt by
          // later status changes.
          if (SaveStatus == SaveStatus.Incomplete) return null;
          _saveResult = new SaveResult(this);
        }
        return _saveResult;
      }
    }
    private IEnumerable<EntityWrapper> GetChangedWrappers(EntityManager em, IEnumerable entities) {
      if (entities == null) {
        // each group has already been grouped by entitytype
        return em.EntityCache.EntityGroups.SelectMany(g => g.LocalWrappers.Where(e =>
          e.EntityState.IsAddedOrModifiedOrDeleted() ||
          (e.ManyToManyChangeMap != null && !e.ManyToManyChangeMap.IsEmpty())));
      } else {
        return (EntityWrapper.WrapAll(entities).Where(e =>
            e.EntityState.IsAddedOrModifiedOrDeleted() ||
            (e.ManyToManyChangeMap != null && !e.ManyToManyChangeMap.IsEmpty()))
          );
      }
    }

    HashSet<Object> _entitiesSet;

    [OnSerializing]
    internal void OnSerializing(StreamingContext context) {
      // speed up check for whether object should not be serialized.
      _entitiesSet = new HashSet<Object>(_entityWrappers.Select(w => w.Entity));
      // Replaces the thread context for the serialization; only objects in this save's entity set
      // pass the predicate.
      SerializationContext.SetSerializationPredicate(o => _entitiesSet.Contains(o.Object));
    }

    [OnSerialized]
    internal void OnSerialized(StreamingContext context) {
      _entitiesSet = null;
      // Clears the thread context set in OnSerializing so later serialization on this thread isn't
      // filtered by this save's predicate.
      SerializationContext.ThreadLocalValue = null;
    }

  }

  #endregion

  public class ObjectWithContext {
    public ObjectWithContext(Object obj, Object context) {
      Object = obj;
      Context = context;
    }
    public Object Object { get; private set; }
    public Object Context { get; private set; }
  }

  /// <summary>
  /// Context on the current thread.
  /// </summary>
  public class SerializationContext {
    public SerializationContext(SerializationContext context) {
      State = context.State;
      ShouldSerializePredicate = context.ShouldSerializePredicate;
    }
    private SerializationContext(SerializationState state) {
      State = state;
    }
    public static void SetSerializationPredicate(Predicate<ObjectWithContext> shouldSerializePredicate) {
      ThreadLocalValue = new SerializationContext(SerializationState.Serializing) { ShouldSerializePredicate = shouldSerializePredicate };
    }
    public SerializationState State { get; private set; }
    public Predicate<ObjectWithContext> ShouldSerializePredicate { get; private set; }
    public bool IsSerializing { get { return State == SerializationState.Serializing; } }
    public bool IsDeserializing { get { return State == SerializationState.Deserializing; } }
    public bool IsMaterializing { get { return State == SerializationState.Materializing; } }
    public bool IsSaving { get { return State == SerializationState.Saving; } }
    public static SerializationContext Serializing = new SerializationContext(SerializationState.Serializing);
    public static SerializationContext Deserializing = new SerializationContext(SerializationState.Deserializing);
    public static SerializationContext Materializing = new SerializationContext(SerializationState.Materializing);
    public static SerializationContext Saving = new SerializationContext(SerializationState.Saving);
    
    /// <summary>
    /// Thread-static, so each thread sees its own context and callers must reset it to null when
    /// done, as the finally blocks here do.
    /// </summary>
    [ThreadStatic]
    public static SerializationContext ThreadLocalValue;
  }
}
