using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FensaFen.EntityModel.Extensions;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Implements an entity query to return a set of arbitrary Entities corresponding to
  /// a set of  <see cref="EntityKey" />s.
  /// </summary>
  public class EntityKeyFinder : AbstractEntityFinder {
    /// <summary>
    /// Holds the group for the queried type and for each of its non-abstract subtypes, so a key is
    /// found in whichever group holds the concrete entity.
    /// </summary>
    private List<EntityGroup> _entityGroups;
    // local/server query coupling is quite "loose"; two different instances are used for performance reasons
    // localQuery is usually altered in place; serverQuery is constructed via LocalQuery when required;
    // Setting LocalQuery resets ServerQuery to null
    private EntityQuery _localQuery;
    private EntityQuery _serverQuery;

    /// <summary>
    /// Initialize must run first because Query, EntityManager and QueryStrategy are read
    /// afterwards. Throws when the type cannot be queried by key, unless the strategy is CacheOnly.
    /// </summary>
    public EntityKeyFinder(EntityManager manager, EntityKeyQuery query) {
      Initialize(manager, query);
      _entityGroups = EntityMetadataStore.Instance.GetSelfAndSubtypes(Query.QueryableType)
        .Where(t => !t.IsAbstract)
        .Select(t => this.EntityManager.GetEntityGroup(t)).ToList();
      var metadata = this.EntityManager.MetadataStore.GetEntityMetadata(Query.QueryableType);
      if ((metadata.CanQueryByEntityKey == false) &&
        (this.QueryStrategy != QueryStrategy.CacheOnly)) {
        throw new Exception("Query must be executed as a CacheOnly query");
      }
    }

    #region Overriden methods
    
    public override void Execute() {
      if (KeyQuery.Keys.Count == 0) {
        // Query would fail on no keys since SQL's IN CLAUSE breaks
        CompletedSynchronously = true;
        return;
      }

      // NOTE: switch { } needs braces!
      var fetchStrategy = QueryStrategy.FetchStrategy;
      switch (fetchStrategy) {
        case FetchStrategy.CacheOnly: // check cache only
          CompletedSynchronously = true;
          ExecuteFind(Guid.Empty);
          break;
        case FetchStrategy.DataSourceOnly: // asynchronous 
        case FetchStrategy.DataSourceThenCache: // asynchronous
          // Fetches every key. Setting LocalQuery also clears the cached server query, so it is
          // rebuilt from these keys.
          SetLocalQuery(KeyQuery.Keys);
          this.EntityManager.ExecuteFetch(this);
          break;
        case FetchStrategy.Optimized: // async, but might not have to be based on Cache and Server Find
          // If we're not connected we cannot execute a server query, so we
          // fall back to executing a local query synchronously
          if (this.EntityManager.IsConnected) {
            ExecuteFindThenFetch();
          } else {
            CompletedSynchronously = true;
            ExecuteFind(Guid.Empty);
          }
          break;
        default:
          throw new Exception("Unknown QueryStrategy" + QueryStrategy.ToString());
      }
    }

    /// <summary>
    /// Keys found in no group are dropped, and the order follows KeyQuery.Keys. ToList drives the
    /// lazy RemoveGhosts iterator, so ghost removal happens here and not before.
    /// </summary>
    public override void ExecuteFind(Guid queryId) {
      // Search for our entity by EntityKey in all EntityGroups, discard if not found
      var list = from k in KeyQuery.Keys select FindEntityWrapper(k) into er where er != null select er;
      
      // Remove Ghost Entities (entities in the cache but not in the server results list)
      list = RemoveGhosts(list, queryId);

      Result = list.Select( w => w.Entity).ToList();
    }

    public override IEntityQuerySurrogate ServerQuerySurrogate {
      get { return new EntityQuerySurrogate((EntityQuery)ServerQuery); }
    }

    #endregion

    /// <summary>
    /// Remove the Entities that do not match query results. Entities are considered ghosts if
    /// the CachedQueryId does not match the query Guid.
    /// </summary>
    /// <param name="wrappers">Entities from cache matching query criteria without Skip or Take</param>
    /// <param name="queryQuid">ID of the EntityQuery</param>
    /// <returns>A new subset of list of Entities without any Ghosts</returns>
    protected IEnumerable<EntityAspect> RemoveGhosts(IEnumerable<EntityAspect> wrappers, Guid queryQuid) {
      // Runs lazily: nothing is removed until the sequence is enumerated. A removed wrapper is
      // never yielded.
      var mergeStrategy = this.QueryStrategy.MergeStrategy;
      foreach (var wrapper in wrappers) {
        if (IsGhostCandidate(wrapper, queryQuid)) {
          // Unchanged ghosts are removed. Modified ghosts whose key is unchanged are kept but
          // marked Added. Any other state is kept as is.
          if (mergeStrategy == MergeStrategy.PreserveChangesUpdateOriginal) {
            if (wrapper.EntityState == EntityState.Unchanged) {
              wrapper.RemoveFromManager();
              continue;
            } else if (wrapper.EntityState == EntityState.Modified && !wrapper.EntityKeyHasChanged) {
              // We need to be sure this is a new entity, so remove it and re-add it to the cache
              if (wrapper.EntityMetadata.HasStoreGeneratedId) {
                // With a store-generated id the entity is removed and re-added before SetAdded.
                // Otherwise changes are accepted first.
                wrapper.RemoveFromManager();
                wrapper.AddToManager();
                wrapper.SetAdded();  
              } else {
                wrapper.AcceptChanges();
                wrapper.SetAdded();
              }
            }
          } else if (mergeStrategy == MergeStrategy.PreserveChanges) {
            if (wrapper.EntityState == EntityState.Unchanged) {
              wrapper.RemoveFromManager();
              continue;
            }
          } else {
            // For any other merge strategy, every ghost is removed except Added entities and those
            // whose key has changed.
            if (wrapper.EntityState != EntityState.Added && !wrapper.EntityKeyHasChanged) {
              wrapper.RemoveFromManager();
              continue;
            }
          }
        }
        yield return wrapper;
      }
    }

    private void SetLocalQuery(IEnumerable<EntityKey> keys) {
      LocalQuery = EntityQueryBuilder.BuildQuery(keys);
    }

    private EntityQuery LocalQuery {
      get { return _localQuery; }
      set { _localQuery = value; _serverQuery = null; }
    }

    /// <summary>
    /// Returns the ServerQuery corresponding to this finder.
    /// </summary>
    public override IEntityQuery ServerQuery { // symmetric with ClientEntityQuery.ServerQuery property
      get {
        // Built lazily from LocalQuery, which must have been set before the first read.
        if (_serverQuery == null) _serverQuery = LocalQuery.GetServerQuery();
        return _serverQuery;
      }
    }

    /// <summary>
    /// Find the specified <see cref="EntityKey" /> in any of the <see cref="EntityGroup" />s this finder describes
    /// </summary>
    /// <param name="key">The <see cref="EntityKey" /> to search for</param>
    /// <returns>An <see cref="EntityAspect"/> or <c>null</c></returns>
    private EntityAspect FindEntityWrapper(EntityKey key) {
      // The first group that holds the key wins.
      var result = (from g in _entityGroups 
                    select g.FindEntityWrapper(key, false)).Where(w => w != null).FirstOrDefault();
      return result;
    }

    /// <summary>
    /// Keys in the cache go to the results. Keys missing from the cache but present in the query
    /// cache are skipped. Only the remaining keys are sent to the data source. When none remain,
    /// Result is set at once.
    /// </summary>
    private void ExecuteFindThenFetch() {
      var results = new List<EntityAspect>();
      var missingKeyList = new EntityKeyList(Query.QueryableType);
      foreach (var key in KeyQuery.Keys) {
        var wrapper = FindEntityWrapper(key);
        if (wrapper == null) {
          // If it's not in the cache, check if it was in any previous query results with FPFnF
          // NOTE: it is not possible to discern between new entities and deleted entities that are not in the cache
          if (InQueryCache(key))
            continue;

          missingKeyList.Add(key);
        } else {
          results.Add(wrapper);
        }
      }
      if (missingKeyList.Count > 0) {
        SetLocalQuery(missingKeyList);
        // Execute asynchronously and invoke callback
        this.EntityManager.ExecuteFetch(this);
      } else {
        // Calls the callback immediately and synchronously
        Result = results.Select(w => w.Entity);
      }
    }

    private EntityKeyQuery KeyQuery {
      get { return (EntityKeyQuery)Query; }
    }

    private bool InQueryCache(EntityKey key) {
      return this.EntityManager.QueryCache.Contains(key);
    }
  }
}
