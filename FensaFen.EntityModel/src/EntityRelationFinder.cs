/*
 * Finds the entities on the far side of a relation link from a list of source wrappers, either
 * from the local cache or by fetching from the data source. Execute picks the path from the fetch
 * strategy: cache-only runs a synchronous local find, optimized fetches only for wrappers whose
 * reference is not yet loaded, and any other strategy fetches for all wrappers. A fetch builds a
 * local query, derives the server query from it on demand and hands the finder to the
 * EntityManager. The local find collects related wrappers and removes unchanged ghost candidates
 * from the manager before returning the entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  public class EntityRelationFinder : AbstractEntityFinder {
    private List<EntityAspect> _wrappers;
    private EntityRelationLink _relationLink;
    private EntityGroup _entityGroup;
    private EntityQuery _localQuery;
    private EntityQuery _serverQuery;

    public EntityRelationFinder(EntityManager manager, EntityRelationQuery query) {
      Initialize(manager, query);
      _entityGroup = EntityManager.GetEntityGroup(Query.QueryableType);
      _relationLink = query.RelationLink;
      _wrappers = query.Wrappers;
    }

    public override void Execute() {
      var metadata = EntityManager.MetadataStore.GetEntityMetadata(_relationLink.ToRole.EntityType);
      if (metadata.CanQueryByEntityKey == false) {
        // this can happen if we are dealing with types at the same level of a type hierarchy
        QueryStrategy = FensaFen.EntityModel.QueryStrategy.CacheOnly;
      }
      if (QueryStrategy.FetchStrategy == FetchStrategy.CacheOnly) {
        CompletedSynchronously = true;
        ExecuteFind(Guid.Empty);
        return;
      } else if (QueryStrategy.FetchStrategy == FetchStrategy.Optimized) {
        ExecuteFindThenFetch();
      } else {
        SetLocalQuery(_wrappers);
        EntityManager.ExecuteFetch(this);
      }
    }

    private EntityQuery LocalQuery {
      get { return _localQuery; }
      // Replacing the local query drops the cached server query, so ServerQuery rebuilds it from
      // the new one.
      set {
        _serverQuery = null;
        _localQuery = value;
      }
    }

    protected IEntityQuery BuildServerQuery(IEntityQuery query) {
      var eq = query as EntityQuery;
      return eq.GetServerQuery();
    }

    public override IEntityQuery ServerQuery {
      get {
        if (_serverQuery == null) {
          _serverQuery = LocalQuery.GetServerQuery();
        }
        return _serverQuery;
      }
    }

    public override void ExecuteFind(Guid queryGuid) {
      // Deleted or detached source wrappers contribute no related entities.
      IEnumerable<EntityAspect> relatedWrappers = _wrappers
        .Where(e => !EntityStateFns.IsDeletedOrDetached(e.EntityState))
           .SelectMany(e => e.FindRelatedWrappers(_relationLink));
      Result = RemoveGhosts(relatedWrappers, queryGuid).Select(w => w.Entity).ToList();
    }

    public override IEntityQuerySurrogate ServerQuerySurrogate {
      get { return new EntityQuerySurrogate((EntityQuery)ServerQuery); }
    }

    private IEnumerable<EntityAspect> RemoveGhosts(IEnumerable<EntityAspect> wrappers, Guid queryQuid) {
      // Iterates a snapshot because removing a ghost changes the manager; removal happens lazily,
      // as the caller enumerates.
      foreach (var wrapper in wrappers.ToList()) {
        // In this case, only remove ghosts that were created by the current query
        if (IsGhostCandidate(wrapper, queryQuid) && wrapper.EntityState == EntityState.Unchanged) {
          wrapper.RemoveFromManager();
        } else {
          yield return wrapper;
        }
      }
    }

    private void SetLocalQuery(IEnumerable<EntityAspect> wrappers) {
      LocalQuery = EntityQueryBuilder.BuildQuery(wrappers.ToList(), _relationLink);
      // The server fetch uses the caller's merge strategy when merging related entities.
      LocalQuery.QueryStrategy = new QueryStrategy(FetchStrategy.DataSourceAndCache, QueryStrategy.MergeStrategy);
    }

    private void ExecuteFindThenFetch() {
      // For example, with three wrappers of which two already have the reference loaded, only the
      // third is queried; when all are loaded, no fetch happens.
      var wrappersNotFetched = _wrappers.Where(e => !AlreadyFetched(e, _relationLink)).ToList();
      if (wrappersNotFetched.Count > 0) {
        SetLocalQuery(wrappersNotFetched);
        EntityManager.ExecuteFetch(this);
      } else {
        CompletedSynchronously = true;
        this.ExecuteFind(Guid.Empty);
      }
    }
    private bool AlreadyFetched(EntityAspect wrapper, EntityRelationLink link) {
      return wrapper.ReferenceManager.Get(link).IsLoaded; ;
    }

  }
}
