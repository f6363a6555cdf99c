/*
 * Keeps the collection side of a relation for one owner entity, with the related entities held in
 * a RelatedEntityList that is created lazily. Reads go through GetRelatedEntityList, which returns
 * the current list without querying in several cases and otherwise runs a relation query. With
 * async navigation, the list is registered in the manager's pending map and returned at once; the
 * query callback then fills it and resolves the pending entry. Synchronous queries run inline
 * while the manager's IsLoadingEntity flag is raised. FixupReferences and UndeleteReferences keep
 * the inverse references in step as the owner changes state.
 */
namespace FensaFen.EntityModel {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;
  using FensaFen.Core;

  /// <summary>
  /// A navigation reference from an entity to a collection of related entities.
  /// </summary>
  /// <typeparam name="T">The type of the related entities.</typeparam>
  public class ListEntityReference<T> : EntityReferenceBase where T : class {

    public ListEntityReference(EntityWrapper fromWrapper, EntityRelationLink link)
      : base(fromWrapper, link) {
      // An added owner has no stored rows to fetch, so its list starts as loaded and reads never
      // query for it. The FromWrapper null check covers prototypes.
      var mustBeLoaded = FromWrapper != null && EntityStateFns.IsAdded(FromWrapper.EntityState);
      if (mustBeLoaded) {
        IsLoaded = true;
      }
    }

    protected override EntityReferenceBase Clone(EntityWrapper fromWrapper) {
      return new ListEntityReference<T>(fromWrapper, this.Link);
    }

    public override IEnumerable GetEntities(EntityReferenceStrategy strategy) {
      return GetRelatedEntityList(strategy);
    }

    internal RelatedEntityList<T> GetListValue() {
      return GetRelatedEntityList(this.Strategy);
    }

    /// <summary>
    /// Check order matters. During deserialization the list is returned as is, with no side
    /// effects. A null owner gets an emptied list. An added owner, a CacheOnly strategy, or a
    /// Default read of a loaded list each return the cached list. A pending owner gets a pending
    /// list. Only then does a query run.
    /// </summary>
    internal RelatedEntityList<T> GetRelatedEntityList(EntityReferenceStrategy erStrategy) {
      if (FromWrapper.SerializationContext != null) {
        return InternalList;
      }
      // Clearing makes sure a null entity never reports related entities, even if some were added
      // to it.
      if (FromWrapper.IsNullEntity) {
        if (InternalList.Any()) {
          InternalList.Clear();
        }
        return InternalList;
      }
      if (EntityStateFns.IsAdded(FromWrapper.EntityState)) {
        return InternalList;
      }

      var fetchStrategy = GetApplicableFetchStrategy(erStrategy);
      // Lazy load disabled or cache only is not available or is currently running a cache query.
      if (fetchStrategy == FetchStrategy.CacheOnly) {
        return this.InternalList;
      }

      if (erStrategy.LoadStrategy == EntityReferenceLoadStrategy.Default && IsLoaded) {
        return this.InternalList;
      }

      // Comes after the loaded check, so a pending owner still gets a placeholder list registered
      // in the pending map instead of a query.
      if (FromWrapper.IsPendingEntity) {
        return CreateOrFindPendingEntityList(erStrategy);
      }
      var c = this.InternalList;
      return ExecuteQuery(erStrategy, fetchStrategy);
    }

    private RelatedEntityList<T> ExecuteQuery(EntityReferenceStrategy erStrategy, FetchStrategy fetchStrategy) {
      var query = BuildQuery(fetchStrategy, erStrategy.MergeStrategy);

      if (FromWrapper.EntityManager.UseAsyncNavigation) {
        // An existing pending list is reused, and only a newly created one starts a query, so
        // repeated reads during an outstanding async load do not issue duplicate queries.
        var pendingList = FindPendingEntityList(erStrategy);
        if (pendingList == null) {
          pendingList = CreatePendingEntityList(erStrategy);
          query.ExecuteAsync(QueryCallback, null);
        }
        return pendingList;
      } else {
        // The block receives a setter, true and the current IsLoadingEntity value, so the flag is
        // raised while results are materialized.
        using (new BooleanUsingBlock(b => FromWrapper.EntityManager.IsLoadingEntity = b,
          true, FromWrapper.EntityManager.IsLoadingEntity)) {
          // WARN: if we get reentrancy on this which is possible if multiple references in process
          // of materializing, then this can cause problems.
          var value = this.InternalList;
          var related = query.Execute().Cast<T>();

          // On this synchronous path, results are added explicitly only for many-to-many
          // relations, and deleted or detached results are skipped.
          if (this.Link.EntityRelation.IsManyToMany) {
            related.Where(e => !EntityStateFns.IsDeletedOrDetached(EntityWrapper.Wrap(e).EntityState))
              .ForEach(e => AddEntity(e, true));
          }
          this.IsLoaded = true;
        }
      }
      // Resolves any placeholder list registered earlier for this owner and link with the real
      // list.
      this.InformPendingEntityListOfRealEntityList(InternalList);
      return InternalList;
    }

    private EntityRelationQuery BuildQuery(FetchStrategy fs, MergeStrategy ms) {
      var query = new EntityRelationQuery(FromWrapper, Link);
      QueryStrategy qySt;
      // Many-to-many relations always go to the data source, ignoring fs; other relations use the
      // computed fetch strategy. Both use manual inversion.
      if (Link.EntityRelation.IsManyToMany) {
        // this is mainly because the object being returned lacks the fk to the entities we are asking for.
        qySt = QueryStrategy.DataSourceOnly.With(ms).With(QueryInversionMode.Manual);
      } else {
        qySt = new QueryStrategy(fs, ms).With(QueryInversionMode.Manual);
      }
      query = query.With(FromWrapper.EntityManager, qySt);
      return query;
    }

    internal override void FixupReferences() {
      if (EntityStateFns.IsDeletedOrDetached(FromWrapper.EntityState)) {
        // With cascade deletes, a deleted owner keeps its related entities; they are handled by
        // the cascade.
        if (Link.ShouldCascadeDeletes && EntityStateFns.IsDeleted(FromWrapper.EntityState)) {
          return;
        }
        if (IsEmpty) {
          return;
        }
        var inverseLink = Link.GetInverse();
        // Removes the owner from each related entity's inverse reference, with updateInverse false
        // so nothing is removed from this list in turn.
        this.InternalList.ToList().ForEach(e =>
          EntityWrapper.Wrap(e).GetEntityReference(inverseLink).RemoveEntity(FromWrapper.Entity, false));
      } else {
        // Related entities whose scalar references were registered under this owner's key and link
        // before the owner was resolved are taken out of the map and added, with inverse updates.
        var childrenMap = FromWrapper.EntityManager.UnresolvedParentMap;
        var parents = childrenMap.FindAndRemoveFromMap(FromWrapper.EntityKey, Link);
        if (parents == null) return;
        foreach (EntityWrapper wrapper in parents) {
          AddEntity(wrapper.Entity, true);
        }
      }
    }

    internal override void UndeleteReferences() {
      if (this.IsEmpty) return;
      var inverseLink = Link.GetInverse();
      this.InternalList.ToList().ForEach(e =>
        EntityWrapper.Wrap(e).GetEntityReference(inverseLink).AddEntity(FromWrapper.Entity, false));
    }

    public override void AddEntity(object entity, bool updateInverse) {
      // The cast throws if the entity is not a T; updateInverse is passed through to the list.
      InternalList.Add((T)entity, updateInverse);
    }

    public override void RemoveEntity(object entity, bool updateInverse) {
      InternalList.Remove((T)entity, updateInverse);
    }

    internal override void Clear() {
      base.Clear();
      // Drops the list, so the next access creates a fresh empty one.
      this._listValue = null;
    }

    private RelatedEntityList<T> CreateOrFindPendingEntityList(EntityReferenceStrategy strategy) {
      var pendingList = FindPendingEntityList(strategy);
      if (pendingList == null) {
        return CreatePendingEntityList(strategy);
      } else {
        return pendingList;
      }
    }

    /// <summary>
    /// When a pending entry exists, its list is adopted as this reference's list, so every reader
    /// shares one placeholder.
    /// </summary>
    private RelatedEntityList<T> FindPendingEntityList(EntityReferenceStrategy strategy) {
      var pendingListInfo = this.PendingEntityMap.FindByLink(FromWrapper, Link);
      if (pendingListInfo != null) {
        _listValue = (RelatedEntityList<T>)pendingListInfo.PendingEntityList;
        return _listValue;
      } else {
        return null;
      }
    }

    /// <summary>
    /// Marks the current list as pending and registers it under the owner and link, to be resolved
    /// when the real data arrives.
    /// </summary>
    private RelatedEntityList<T> CreatePendingEntityList(EntityReferenceStrategy strategy) {
      InternalList.IsPendingEntityList = true;
      PendingEntityMap.Add(FromWrapper, Link, strategy, this.InternalList);
      return InternalList;
    }

    private void InformPendingEntityListOfRealEntityList(RelatedEntityList<T> realEntityList) {
      var pendingEntityListInfo = PendingEntityMap.FindByLink(FromWrapper, Link);
      // Nothing was pending, so there is nothing to resolve.
      if (pendingEntityListInfo == null) return;

      var pendingEntityList = (RelatedEntityList<T>)pendingEntityListInfo.PendingEntityList;

      // Must remove first since the following will fire multiple events that will cause 
      // this listener to be called yet again before the following method completes execution.
      PendingEntityMap.Remove(pendingEntityListInfo);
      pendingEntityList.OnPendingEntityListResolved(realEntityList);

      var property = pendingEntityListInfo.FromEntity.GetEntityReference(pendingEntityListInfo.Link).PropertyName;
      // below line is here because of bug in SL NotifyCollectionChangedForCollection method.
      pendingEntityListInfo.FromEntity.OnPropertyChanged(new PropertyChangedEventArgs(property));
    }

    /// <summary>
    /// Unlike the synchronous path, every result is added here with inverse updates, before the
    /// list is marked loaded and the pending entry is resolved.
    /// </summary>
    private void QueryCallback(EntityQueryOperation op) {
      IEnumerable<T> related = op.Results.Cast<T>();
      using (new BooleanUsingBlock(b => FromWrapper.EntityManager.IsLoadingEntity = b,
        true, FromWrapper.EntityManager.IsLoadingEntity)) {
        related.ForEach(e => AddEntity(e, true));
      }
      this.IsLoaded = true;
      InformPendingEntityListOfRealEntityList(InternalList);
    }

    /// <summary>
    /// Reads the field directly, so checking emptiness never creates a list.
    /// </summary>
    internal override bool IsEmpty {
      get {
        return
          (_listValue == null) ||
          (!(_listValue.Any()));
      }
    }

    internal override IList Values {
      get { return InternalList; }
    }

    internal override object Value {
      get { return InternalList; }
    }

    /// <summary>
    /// Created on first access and bound to this reference, so an unread reference allocates no
    /// list.
    /// </summary>
    internal RelatedEntityList<T> InternalList {
      get {
        if (_listValue == null) {
          _listValue = new RelatedEntityList<T>(new List<T>(), this);
        }
        return _listValue;
      }
    }

    private RelatedEntityList<T> _listValue;
  }
}
