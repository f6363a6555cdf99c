/*
 * Finds the entities related to a set of source entities across one relation link, either from the
 * cache or by building an entity query and handing itself to the EntityManager for a fetch.
 * Execute chooses the path from the fetch strategy. The Optimized path fetches only the sources
 * whose relation is not yet loaded. Cache reads go through ExecuteFind, which drops unchanged
 * ghost entities from both the result and the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.EntityModel.Extensions;

namespace FensaFen.EntityModel {

  public class EntityRelationFinder : AbstractEntityFinder {

    public EntityRelationFinder(EntityManager manager, EntityRelationQuery query) {
      Initialize(manager, query);
      // The group is looked up by the query's queryable type, which for a relation query is the
      // target role's entity type.
      this._entityGroup = EntityManager.GetEntityGroup(Query.QueryableType);
      this._relationLink = query.RelationLink;
      this._wrappers = query.Wrappers;
    }
    /// <summary>
    /// Execute a find...
    /// </summary>
    public override void Execute() {
      var targetEntityMetadata = this.EntityManager.MetadataStore.GetEntityMetadata(_relationLink.ToRole.EntityType);
      // Targets that cannot be queried by key cannot be fetched by relation, so the find falls
      // back to the cache only.
      if (!targetEntityMetadata.CanQueryByEntityKey) {
        QueryStrategy = FensaFen.EntityModel.QueryStrategy.CacheOnly;
      }
      if (QueryStrategy.FetchStrategy == FetchStrategy.CacheOnly) {
        CompletedSynchronously = true;
        // Guid.Empty is passed because no server query took part.
        ExecuteFind(Guid.Empty);
        return;
      }
      else if (QueryStrategy.FetchStrategy == FetchStrategy.Optimized) {
        ExecuteFindThenFetch();
        return;
      }
      // This is the data-source path: the query covers every source wrapper, loaded or not.
      SetLocalQuery(_wrappers);
      EntityManager.ExecuteFetch(this); 
    }

    private EntityQuery LocalQuery {
      get { return _localQuery; }
      set {
        // Clearing the cached server query makes ServerQuery rebuild it from the new local query.
        _serverQuery = null;
         _localQuery = value;
      }
    }

    /// <summary>
    /// Throws an invalid cast exception if the query is not an EntityQuery.
    /// </summary>
    protected IEntityQuery BuildServerQuery(IEntityQuery query) {
      var localQuery = (EntityQuery)query;
      return localQuery.GetServerQuery();
    }


    /// <summary>
    /// Holds the query that will be sent to the server. 
    /// </summary>
    public override IEntityQuery ServerQuery {
      get {
        // Built on first access, so SetLocalQuery must have run first; both fetch paths call it
        // before ExecuteFetch.
        if (_serverQuery == null) {
          _serverQuery = LocalQuery.GetServerQuery();
        }
        return _serverQuery;
      }
    }

    /// <summary>
    /// Execute the query stored in this finder against the cache.
    /// </summary>
    /// <param name="queryGuid"></param>
    public override void ExecuteFind(Guid queryGuid) {
      
      // Deleted and detached entities are skipped; ghost entities are removed from the returned list.
      IEnumerable<EntityWrapper> wrappers =
        this._wrappers
        .Where(e => !e.EntityState.IsDeletedOrDetached())
        .SelectMany(e => e.FindRelatedWrappers(_relationLink));
      Result = RemoveGhosts(wrappers, queryGuid).Select(w => w.Entity).ToList();
    }


    /// <summary>
    /// Returns this relation queries serverquery in SurrogateForm
    /// </summary>
    public override IEntityQuerySurrogate ServerQuerySurrogate {
      get {
        return new EntityQuerySurrogate((EntityQuery)ServerQuery);
      }
    }


    /// <summary>
    /// A lazy iterator, so removals happen only as the result is enumerated, which ExecuteFind
    /// forces with ToList.
    /// </summary>
    private IEnumerable<EntityWrapper> RemoveGhosts(IEnumerable<EntityWrapper> wrappers, Guid queryQuid) {
      // The sequence is copied to a list first, so removing wrappers from the manager does not
      // change what is being enumerated.
      foreach (var wrapper in wrappers.ToList()) {
        // Only unchanged ghost candidates are removed; a candidate with pending changes is still
        // returned.
        if (IsGhostCandidate(wrapper, queryQuid) &&
             wrapper.EntityState == EntityState.Unchanged) {
          wrapper.RemoveFromManager();
        } else {
          yield return wrapper;
        }
      }
    }
    private void SetLocalQuery(IEnumerable<EntityWrapper> wrappers) {
      LocalQuery = EntityQueryBuilder.BuildQuery(wrappers.ToList(), _relationLink);
      // Server results are merged with the caller's merge strategy.
      LocalQuery.QueryStrategy = new QueryStrategy(FetchStrategy.DataSourceAndCache, QueryStrategy.MergeStrategy);
    }

    private void ExecuteFindThenFetch() {
      // Example: with three sources of which two already have the relation loaded, the query is
      // built for the remaining one only.
      var toFetchWrappers = _wrappers.Where(e => !AlreadyFetched(e, _relationLink)).ToList();
      if (toFetchWrappers.Count > 0) {
        SetLocalQuery(toFetchWrappers);
        EntityManager.ExecuteFetch(this);
      } else {
        // When every source is loaded, no fetch is issued and the result comes straight from the
        // cache.
        CompletedSynchronously = true;
        ExecuteFind(Guid.Empty);
      }

    }
    private bool AlreadyFetched(EntityWrapper wrapper, EntityRelationLink link) {
      // The IsLoaded flag is the same one that EntityRelationQuery.AddToQueryCache sets.
      return wrapper.ReferenceManager.Get(link).IsLoaded;
    }

    private List<EntityWrapper> _wrappers;

    private EntityRelationLink _relationLink;
    private EntityGroup _entityGroup;
    private EntityQuery _localQuery;
    private EntityQuery _serverQuery;

  }
}
