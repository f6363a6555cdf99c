using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Reflection;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  [DataContract]
  internal class EntityQueryResultCollection : List<EntityQueryResult> {

    /// <summary>
    /// All results share one query id and one loading block, so entity references are fixed up only
    /// once every result has been merged.
    /// </summary>
    public EntityQueryResultCollection(DataQueryResultCollection dqResults, EntityManager entityManager, MergeStrategy mergeStrategy) {
      QueryId = Guid.NewGuid();
      var queryInfo = dqResults.QueryInfo;
      using (entityManager.CreateIsLoadingBlock()) {
        foreach (var dqResult in dqResults.Results) {
          var eqResult = new EntityQueryResult(dqResult, entityManager, mergeStrategy, QueryId, queryInfo);
          Add(eqResult);
        }
        // do this after all entities in entityGroup have been loaded, because the first {Set}EntityReference design does not support loading entities that are not already in the
        // entity manager - hence, cannot load a parent until after the children are loaded, unless the parent is already in the manager.
        foreach (var eqResult in this) {
          // Runs as a second pass because a reference can only be fixed up once its target is
          // already in the entity manager.
          eqResult.UpdateEntityReferences();
        }
      }
    }

    [DataMember]
    public Guid QueryId { get; private set; }

    /// <summary>
    /// With one result its changed entities are copied directly; with several they are concatenated
    /// in result order, and duplicates are not removed.
    /// </summary>
    public IList ChangedObjects {
      get {
        return (this.Count == 1) ?
          this[0].ChangedEntities.ToList().AsReadOnly() :
          this.SelectMany(r => r.ChangedEntities).ToList().AsReadOnly();
      }
    }
  }

  /// <summary>
  /// A data query result that either has been merged into a <see cref="EntityManager">cache</see> or represents the payload.
  /// </summary>
  public class EntityQueryResult {

    public EntityQueryResult(DataQueryResult dataQueryResult, EntityManager entityManager, MergeStrategy mergeStrategy, Guid queryId, QueryInfo queryInfo) {
      _dataBlock = dataQueryResult.DataBlock;
      _entityManager = entityManager;
      _mergeStrategy = mergeStrategy;
      _queryId = queryId;
      _entityMerger = new EntityMerger(entityManager, mergeStrategy, MergeType.MergeFromQuery, queryId);
      _queryInfo = queryInfo;
      // Resolve receives this instance and may call back into UpdateDataSet, so the merger and
      // manager must be set before this line.
      this.Result = _dataBlock.Resolve(this);
    }

    /// <summary>
    /// The shaped query result.
    /// </summary>
    /// <value>A <c>List</c> or multi-dimensional array of entities.</value>
    public object Result { get; set; }

    /// <summary>
    /// The entities changed by the merge of this result.
    /// </summary>
    public IEnumerable<object> ChangedEntities {
      // Lazy projection over the merger's changed aspects, so it reflects later merges as well.
      get { return _entityMerger.ChangedAspects.Select(w => w.Entity); }
    }

    internal EntityManager EntityManager {
      get { return _entityManager; }
    }

    internal EntityMerger EntityMerger {
      get { return _entityMerger; }
    }

    /// <summary>
    /// Only tuple blocks are reshaped; each object array becomes one instance of the anonymous item
    /// type, and entity and scalar results are returned unchanged.
    /// </summary>
    internal object ShapeResult(Type itemType) {
      if (_dataBlock is EntitiesDataBlock) {
        // Result will be an IList<T> where T is Entity
        return Result;
      } else if (_dataBlock is TuplesDataBlock) {
        // Tuple rows can only be bound to anonymous types, so any other item type is rejected
        // before construction.
        if (!AnonymousFns.IsAnonymousType(itemType,true)) {
          throw new NotSupportedException("Item type is not an anonymous type");
        }
        var objs = ((IEnumerable)Result).Cast<object[]>();
        var items = AnonymousFns.ConstructMany(itemType, objs);
        return items.ToList();
      } else if (_dataBlock is TupleDataBlock) {
        if (!AnonymousFns.IsAnonymousType(itemType,true)) {
          throw new NotSupportedException("Item type is not an anonymous type");
        }
        var item = AnonymousFns.Construct(itemType, Result as object[]);
        return item;
      } else {
        // must be ScalarDataBlock
        return Result;
      }
    }

    private EntityManager _entityManager;
    private MergeStrategy _mergeStrategy;
    private EntityMerger _entityMerger;
    private QueryInfo _queryInfo;
    private Guid _queryId;
    private IDataBlock _dataBlock;

    internal void UpdateEntityReferences() {
      // This is done after ALL entities are merged and restored because entity references cannot be clobbered.
      // Unlike properties, which can be simply assigned values from the cache, references store their own version of relations, and do not support "assignment"
      // that causes a reset of the internals.
      // Example, EmployeeList is a History that contains a list of Employees that are sourced as part of this overall Result. 
      // If we were to merge the Employees one by one as we encounter them, we couldn't assign the Employee.Territories property yet 
      // because it may not be filled yet.
      _entityMerger.ChangedAspects
        .SelectMany(ew => ew.ReferenceManager.InternalReferences.Where(eref => !eref.IsLoaded))
        .Distinct().ForEach(eref => eref.FixupReferences());
    }

    #region Methods for updating dataset entities
        
    internal IList UpdateDataSet(EntitiesDataBlock block, NavigationContext context) {
      IEnumerable<EntityAspect> resultAspects;
      // An empty block skips merging entirely and still yields an empty list typed to the block's
      // entity type.
      if (!block.Entities.Any()) {
        resultAspects = Enumerable.Empty<EntityAspect>();
      } else if (block.IsPolymorphic) {
        // Polymorphic results are grouped by runtime type so that each subtype merges into its own
        // entity group rather than the group of the declared type.
        var entityGroups = block.Entities.GroupBy((e) => e.GetType());
        resultAspects = entityGroups.SelectMany((g) => MergeEntities(g, g.Key, context));
      } else {
        resultAspects = MergeEntities(block.Entities, block.EntityType, context);
      }
      // The list is typed to the declared entity type, even for polymorphic results.
      return DataBlockFns.MakeResultList(block.EntityType, resultAspects.Select(ew => ew.Entity), block.IsOrdered);
    }

    private IEnumerable<EntityAspect> MergeEntities(IEnumerable<IEntity> entities, Type entityType, NavigationContext context) {
      var entityGroup = GetEntityGroup(entityType);
      return _entityMerger.MergeEntities(EntityAspect.WrapAll(entities), entityGroup, context);
    }

    internal object UpdateDataSet(EntityDataBlock block, NavigationContext context) {
      // A null entity means the query produced no entity, and null is returned without touching
      // the merger.
      if (block.Entity == null) {
        // used for scalar querieds like Where(e => false).First();
        return null;
      }
      var currentEw = _entityMerger.MergeEntity(block.Entity.EntityAspect, context);
      return currentEw.Entity;
    }

    private EntityGroup GetEntityGroup(Type entityType) {
      return _entityManager.GetEntityGroup(entityType);
    }

    #endregion

    #region methods for updating queryPayload entities

    // entities come either in lists or tuples of them
    public void MergeResults(object results) {
      // Only entity lists are merged; tuple results leave Result untouched.
      if (this._dataBlock is EntitiesDataBlock) {
        MergeEntitiesList((IEnumerable)results);
      } else if (_dataBlock is TuplesDataBlock) {
        // not yet supported
      } 
    }

    private void MergeEntitiesList(IEnumerable list) {
      Result = MergeEntityLists((IList)Result, list);
    }

    private void CheckIfMergeableType(Type genericType) {
      var typeArgs = genericType.GetGenericArguments();
      foreach(var tArg in typeArgs) {
        // Recurses into generic arguments so nested generic types are accepted only when every
        // leaf type is an entity.
        if (!typeof(IEntity).IsAssignableFrom(tArg)) {
          if (tArg.IsGenericType) {
            CheckIfMergeableType(tArg);
          } else {
            throw new Exception("Unable to merge query results that are not subclasses of Entity");
          }
        }
      }
    }

    private void MergeEntityTuple(object thisResult, object otherResult) {
      var thisTuple = (thisResult as IList);
      var otherTuple = (otherResult as IList);
      // Index 0 is skipped, and entity elements are kept as they are; only list elements are
      // merged.
      for (int i = 1; i < thisTuple.Count; i++) {
        if (!(thisTuple[i] is IEntity)) {
          thisTuple[i] = MergeEntityLists((IList)thisTuple[i], (IList)otherTuple[i]);
        }
      }
    }

    private IList MergeEntityLists(IEnumerable thisList, IEnumerable otherList) {
      // Takes the element type from thisList's first generic argument, so thisList must be a
      // generic list.
      var entityType = thisList.GetType().GetGenericArguments()[0];
      var enum1 = thisList.Cast<IEntity>();
      var enum2 = otherList.Cast<IEntity>();
      // Union drops duplicates and keeps this list's entities first, followed by new ones from the
      // other list in their order.
      enum1 = enum1.Union(enum2);
      var mergedList = (IList) TypeFns.ConstructGenericInstance(typeof(List<>), entityType);
      foreach (var entity in enum1) {
        mergedList.Add(entity);
      }
      return mergedList;
    }
    #endregion
  }
}
