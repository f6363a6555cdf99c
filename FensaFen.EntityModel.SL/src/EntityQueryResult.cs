using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Holds the results of a query.
  /// </summary>
  [DataContract]
  internal class EntityQueryResultCollection : List<EntityQueryResult> {

    public EntityQueryResultCollection(DataQueryResultCollection dqResults, EntityManager entityManager, MergeStrategy mergeStrategy) {
      this.QueryId = Guid.NewGuid();
      // Loading mode stays on while every result is built and while the reference fixups run. The
      // block then restores the previous value rather than false, so a load nested inside another
      // load keeps the outer flag.
      using (new BooleanUsingBlock(b => entityManager.IsLoadingEntity = b, true, entityManager.IsLoadingEntity)) {
        var queryInfo = dqResults.QueryInfo;
        foreach (var dqResult in dqResults.Results) {
          // All results in one collection share this QueryId, which ties every merged entity back
          // to the query that fetched it.
          var eqResult = new EntityQueryResult(dqResult, entityManager, mergeStrategy, this.QueryId, queryInfo);
          this.Add(eqResult);
        }
        // Now that all results are populated - do reference fixups.
        foreach (var eqResult in this) {
          eqResult.UpdateEntityReferences();
        }
      }
    }

    /// <summary>
    /// Returns a list of all new and modified entities in the collection.
    /// </summary>
    /// <remarks>
    /// This call is a shortcut for saving entities by calling this property and then
    /// calling <see cref="EntityManager.SaveChanges(IList)"/>.
    /// </remarks>
    public IList ChangedObjects {
      get {
        // With a single result, the SelectMany across results is skipped. Both branches return a
        // read-only snapshot.
        if (this.Count == 1) {
          return this[0].ChangedEntities.ToList().AsReadOnly();
        } else {
          return this.SelectMany(r => r.ChangedEntities).ToList().AsReadOnly();
        }
      }
    }

    /// <summary>
    /// QueryId
    /// </summary>
    [DataMember]
    public Guid QueryId {
      get;
      private set;
    }

  }

  /// <summary>
  /// Results of a query.
  /// </summary>
  /// <remarks>
  /// Mostly an implementation class used by EntityManager.
  /// </remarks>
  public class EntityQueryResult {

    // Need to assign a queryId to each of these so we know which query resulted in them being fetched.
    // this is used to figure out when a query is no longer in cache.
    private EntityManager _entityManager;
    private MergeStrategy _mergeStrategy;
    private EntityMerger _entityMerger;
    private QueryInfo _queryInfo;
    private Guid _queryId;
    private IDataBlock _dataBlock;

    public EntityQueryResult(DataQueryResult dataQueryResult, EntityManager entityManager, MergeStrategy mergeStrategy, Guid queryId, QueryInfo queryInfo) {
      this._dataBlock = dataQueryResult.DataBlock;
      this._entityManager = entityManager;
      this._mergeStrategy = mergeStrategy;
      this._queryId = queryId;
      this._entityMerger = new EntityMerger(entityManager, mergeStrategy, MergeType.MergeFromQuery, queryId);
      this._queryInfo = queryInfo;
      // Resolve calls back into this object through the UpdateDataSet overloads, so every field it
      // reads has to be assigned before this line.
      this.Result = this._dataBlock.Resolve(this);
    }

    public Object Result { get; set; }

    /// <summary>
    /// All changed entities.
    /// </summary>
    public IEnumerable<Object> ChangedEntities {
      get {
        // Only wrappers the merger reports as changed are listed. Entities that matched the cache
        // without a change are left out.
        return _entityMerger.ChangedWrappers.Select(w => w.Entity);
      }
    }

    internal Object ShapeResult(System.Type itemType) {
      // Entity results are already the final list, so they are returned without shaping.
      if (this._dataBlock is EntitiesDataBlock) {
        return Result;
      }
      if (this._dataBlock is TuplesDataBlock) {
        if (!AnonymousFns.IsAnonymousType(itemType, true)) throw new NotSupportedException("Item type is not an anonymous type");
        // A tuples block holds one object array per row. Each array is turned into an instance of
        // the anonymous itemType.
        IEnumerable<Object[]> vectors = ((IEnumerable)Result).Cast<Object[]>();
        IEnumerable<Object> itemList = AnonymousFns.ConstructMany(itemType, vectors);
        return itemList.ToList();
      }
      if (this._dataBlock is TupleDataBlock) {
        if (!AnonymousFns.IsAnonymousType(itemType, true)) throw new NotSupportedException("Item type is not an anonymous type");
        Object item = AnonymousFns.Construct(itemType, this.Result as Object[]);
        return item;
      }
      return this.Result;
    }

    internal void UpdateEntityReferences() {
      // Dive into each changed entity and call FixupReferences for any unloaded references.
      // This will cause their results to get merged into cache.
      // But if multiple entities share references - they could get hit again.  
     
      _entityMerger.ChangedWrappers.SelectMany(ew => ew.ReferenceManager.InternalReferences.Where(eref => !eref.IsLoaded)).Distinct().ForEach(eref => eref.FixupReferences());
    }

    #region Convert Query Results Into Entities

    internal IList UpdateDataSet(EntitiesDataBlock block, NavigationContext context) {

      IEnumerable<EntityWrapper> wrappers;
      // An empty block skips the merger and yields an empty result list of the block's entity
      // type.
      if (!block.Entities.Any()) {
        wrappers = Enumerable.Empty<EntityWrapper>();
      } else if (block.IsPolymorphic) {
        // Polymorphic blocks mix subtypes, so entities are grouped by runtime type and each group
        // merges into its own entity group.
        var entityGroups = block.Entities.GroupBy(e => e.GetType());
        wrappers = entityGroups.SelectMany(g => MergeEntities(g, g.Key, context));
      } else {
        wrappers = MergeEntities(block.Entities, block.EntityType, context);
      }
      // Results come from the merged wrappers, so the returned entities may be the cached
      // instances rather than the ones received.
      return DataBlockFns.MakeResultList(block.EntityType, wrappers.Select(ew => ew.Entity), block.IsOrdered);
    }

    private IEnumerable<EntityWrapper> MergeEntities(IEnumerable<Entity> entities, Type entityType, NavigationContext context) {
      var entityGroup = GetEntityGroup(entityType);
      var mergedWrappers = this._entityMerger.MergeEntities(EntityWrapper.WrapAll(entities), entityGroup, context);
      return mergedWrappers;
    }

    internal Object UpdateDataSet(EntityDataBlock block, NavigationContext context) {
      // A null single entity yields a null result, and nothing is merged.
      if (block.Entity == null) return null;
      var wrapper = this._entityMerger.MergeEntity(block.Entity, context);
      return wrapper.Entity;
    }

    internal void UpdateDataSet(PassthruDataBlock block) {
      if (block.Value == null) return;
      // Pass-through values are scanned for entities only when the query allows merging. Otherwise
      // the value is returned with the cache left untouched.
      if (!this._queryInfo.IsQueryMergeable) return;
      ProcessUdts(block.Value, block.Value.GetType());
    }

    void ProcessUdts(Object item, Type type) {
      if (item == null) return;
      Type itemType;
      IEnumerable items;
      // Only generic enumerables count as lists. A non-generic collection goes through the
      // single-item branches.
      bool isList = IsGenericEnumerableType(type);
      if (isList) {
        items = (IEnumerable)item;
        itemType = FensaFen.Core.TypeFns.GetElementType(type);
        // For nested lists such as List<List<T>>, each inner list is processed with the element
        // type.
        if (IsGenericEnumerableType(itemType)) {
          items.Cast<Object>().ForEach(o => ProcessUdts(o, itemType));
          return;
        }
      } else {
        itemType = type;
        items = null;
      }
      if (this._entityManager.IsEntityType(itemType)) {
        if (isList) {
          // A list may mix entity subtypes, so items are grouped by runtime type and each group
          // merges into its own entity group.
          var groupedItems = items.OfType<Object>().GroupBy(e => e.GetType());
          foreach (var typedGroup in groupedItems) {
            var entityGroup = this._entityManager.GetEntityGroup(typedGroup.Key);
            foreach (var entity in typedGroup) {
              _entityMerger.MergeEntity(EntityWrapper.Wrap(entity), entityGroup);
            }
          }
        } else {
          _entityMerger.MergeEntity(EntityWrapper.Wrap(item));
        }
      } else if (FensaFen.Core.TypeFns.IsPredefinedType(itemType, true)) {
        // Predefined types hold no entities, so there is nothing to merge.
        return;
      } else if (AnonymousFns.IsAnonymousType(itemType, true)) {
        if (isList) {
          ProcessTuples(items, itemType);
        } else {
          ProcessTuple(item, itemType);
        }
      } else if (typeof(ComplexObject).IsAssignableFrom(itemType)) {
        // Complex objects are not merged on their own.
        return;
      } else {
        // Any other type is taken apart member by member, like an anonymous type, to reach
        // entities nested inside it.
        if (isList) {
          ProcessTuples(items, itemType);
        } else {
          ProcessTuple(item, itemType);
        }
      }
    }

    private void ProcessTuples(IEnumerable items, Type itemType) {
      var vectors = AnonymousFns.DeconstructMany(items, false, itemType);
      foreach (var vector in vectors) {
        ProcessTuple(vector);
      }
    }

    private void ProcessTuple(Object item, Type itemType) {
      var vector = AnonymousFns.Deconstruct(item, false);
      ProcessTuple(vector);
    }

    private void ProcessTuple(Object[] vector) {
      foreach (var item in vector) {
        // A null member passes a null type, and ProcessUdts returns at its null item check before
        // the type is used.
        ProcessUdts(item, item != null ? item.GetType() : null);
      }
    }

    private bool IsGenericEnumerableType(Type type) {
      return type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type);
    }

    private EntityGroup GetEntityGroup(Type entityType) {
      return this._entityManager.GetEntityGroup(entityType);
    }

    #endregion

    #region External Merge Methods

    /// <summary>
    /// Merges the given entity results into this result.
    /// </summary>
    /// <param name="results"></param>
    public void MergeResults(Object results) {
      // Only entity-list results are merged. For any other block kind this call does nothing.
      if (this._dataBlock is EntitiesDataBlock) {
        MergeEntitiesList((IEnumerable)results);
      }
    }

    private void MergeEntitiesList(IEnumerable list) {
      this.Result=MergeEntityLists((IList)this.Result, list);
    }

    private void CheckIfMergeableType(Type genericType) {
      var args = genericType.GetGenericArguments();
      foreach (var arg in args) {
        if (!typeof(Entity).IsAssignableFrom(arg)) {
          if (arg.IsGenericType) {
            CheckIfMergeableType(arg);
          } else {
            throw new Exception("Unable to merge query results that are not subclasses of Entity");
          }
        }
      }
    }

    private void MergeEntityTuple(Object thisResult, Object otherResult) {
      var thisItems = thisResult as IList;
      var otherItems = otherResult as IList;
      for (var n = 1; n < thisItems.Count; n++) {
        if (!(thisItems[n] is Entity)) {
          thisItems[n] = MergeEntityLists((IList)thisItems[n], (IList)otherItems[n]);  
        }
      }
    }

    private IList MergeEntityLists(IEnumerable thisList, IEnumerable otherList) {
      // The element type comes from the current result list's own generic argument, so the new
      // list keeps the same static type.
      Type entityType = thisList.GetType().GetGenericArguments()[0];
      IEnumerable<Entity> entityList1 = ((IEnumerable)thisList).Cast<Entity>();
      IEnumerable<Entity> entityList2 = ((IEnumerable)otherList).Cast<Entity>();
      // Union drops duplicates by entity equality and keeps the current items first, then the new
      // ones.
      entityList1 = entityList1.Union(entityList2);
      var newList = (IList)TypeFns.ConstructGenericInstance(typeof(List<>), new[] { entityType });
      foreach (Object entity in entityList1) {
        newList.Add(entity);
      }
      return newList;
    }
#endregion
  }
  #region Exception
  /// <summary>
  /// Wraps a server side exception so that it can be transmitted to the client.
  /// </summary>
  /// <remarks>
  /// If client needs to subclass <see cref="EntityServerException"/> on the server an instance of this class
  /// will be transmitted to the client in its place.  It can be accessed via the UserData property. 
  /// </remarks>
  [DataContract]
  [KnownType(typeof(TypeWrapperSL))]
  [KnownType(typeof(List<object>))]
  public class EntityServerFault {
    private EntityServerException _exception;
    private Type _type;

    internal EntityServerFault(Exception ex) {
      this._exception = EntityServerException.Wrap(ex, true);
      this._type = this._exception.GetType();
      this.Message = this._exception.Message;
      // Name, details and stack trace are taken from the inner exception when one exists, because
      // the wrapped outer exception can hide the real cause.
      var baseEx = ex.InnerException ?? ex;
      this.RemoteExceptionName = baseEx.GetType().FullName;
      this.RemoteExceptionDetails = baseEx.ToString();
      this.RemoteStackTrace = baseEx.StackTrace;
      this.Cancelled = this._exception.Cancelled;
      this.OperationType = this._exception.OperationType;
      this.FailureType = this._exception.FailureType;
      this.UserData = new Dictionary<string, object>();
      // UserData is filled only for a subclass. Only public properties declared on the exception's
      // own type and marked DataMember are copied. For example, an exception with two such
      // properties sends two entries.
      if (this._exception.GetType() != typeof(EntityServerException)) {
        // Build UserData
        var props = ex.GetType().GetProperties(System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        foreach (var property in props) {
          var dataMemberAttr=property.GetAttribute<DataMemberAttribute>();
          if (dataMemberAttr!= null) {
            // Add throws on a duplicate key, but DeclaredOnly yields each property name once.
            this.UserData.Add(property.Name, property.GetValue(ex, null));
          }
        }
      }
    }

    internal EntityServerException ToException() {
      // The (message) or (message, UserData) constructor is picked based on whether UserData holds
      // any entries, so the exception subclass must provide the matching constructor.
      var useUserData = this.UserData.Count > 0;
      if (!useUserData) {
        this._exception = (EntityServerException)Activator.CreateInstance(this._type, new Object[] { this.Message } );
      } else {
        this._exception = (EntityServerException)Activator.CreateInstance(this._type, new Object[] { this.Message, this.UserData });
      }
      this._exception.RemoteExceptionName = this.RemoteExceptionName;
      this._exception.RemoteExceptionDetails = this.RemoteExceptionDetails;
      this._exception.RemoteStackTrace = this.RemoteStackTrace;
      this._exception.RemoteSource = this.RemoteSource;
      this._exception.OperationType = this.OperationType;
      this._exception.FailureType = this.FailureType;
      return this._exception;
    }

    #region Public DataMember Properties
    /// <summary>
    /// The <see cref="ITypeWrapper"/> for the underlying exception.
    /// </summary>
    [DataMember(Order = 0)]
    public ITypeWrapper Type {
      get { return new TypeWrapperSL(this._exception.GetType()); }
      // On deserialization only the type is kept. ToException then builds a new instance of that
      // type.
      set { this._type = value.Type; }
    }
    /// <summary>
    /// The message for the exception.
    /// </summary>
    [DataMember(Order = 2)]
    public String Message { get; set; }
    /// <summary>
    /// The remote exception name.
    /// </summary>
    [DataMember(Order = 2)]
    public String RemoteExceptionName { get; set; }
    /// <summary>
    /// The remote exception description.
    /// </summary>
    [DataMember(Order = 2)]
    public String RemoteExceptionDetails { get; set; }
    /// <summary>
    /// The stack trace of the original exception.
    /// </summary>
    [DataMember(Order = 2)]
    public String RemoteStackTrace { get; set; }
    /// <summary>
    /// The source of the original exception.
    /// </summary>
    [DataMember(Order = 2)]
    public String RemoteSource { get; set; }
    /// <summary>
    /// Will be true if save is cancelled by user code.
    /// </summary>
    [DataMember(Order = 2)]
    public Boolean Cancelled { get; set; }
    /// <summary>
    /// Type of ObjectState operation during which exception occurred.
    /// </summary>
    [DataMember(Order = 2)]
    public PersistenceOperation OperationType { get; set; }
    /// <summary>
    /// The failure type.
    /// </summary>
    [DataMember(Order = 2)]
    public PersistenceFailure FailureType { get; set; }

    /// <summary>
    /// Use this dictionary to supply any user-defined objects 
    /// that you want to pass back to the client.
    /// </summary>
    [DataMember]
    public Dictionary<string, object> UserData {
      get;
      set;
    }

    #endregion
  }
  #endregion
}
