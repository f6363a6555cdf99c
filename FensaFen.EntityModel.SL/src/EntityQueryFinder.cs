using System;
using System.Collections;
using System.Linq;
using FensaFen.Core;
using FensaFen.EntityModel.Extensions;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Implements a special type of <see cref="AbstractEntityFinder" /> in which the query is
  /// an <see cref="EntityQuery" />
  /// </summary>
  internal class EntityQueryFinder : AbstractEntityFinder {
    /// <summary>
    /// Built on the first read of ServerQuery and reused afterwards.
    /// </summary>
    private EntityQuery _serverQuery;

    public EntityQueryFinder(EntityManager manager, EntityQuery query) {
      Initialize(manager, query);
    }

    #region Overriden Methods and Properties

    public override bool IsExecuteQuery {
      get { return EntityQuery.IsExecuteQuery; }
    }
    
    public override IEntityQuerySurrogate ServerQuerySurrogate {
      get { return new EntityQuerySurrogate((EntityQuery)ServerQuery); }
    }

    public override IEntityQuery ServerQuery { // symmetric with ClientEntityQuery.ServerQuery property
      get {
        // Reading ServerQuery for the first time can replace this finder's QueryStrategy, so the
        // read has a side effect.
        if (_serverQuery == null) {
          _serverQuery = EntityQuery.GetServerQuery();
          if (EntityQuery.QueryStrategy != _serverQuery.QueryStrategy){
            // Necessary when Optimized QueryStrategy caused us to use FPFnF
            this.QueryStrategy = _serverQuery.QueryStrategy;
          }
        }
        return _serverQuery;
      }
    }

    public override void Execute() {
      // NOTE: switch { } needs braces!
      switch (QueryStrategy.FetchStrategy) {
        case FetchStrategy.CacheOnly:
          CompletedSynchronously = true;
          ExecuteFind(Guid.Empty);
          break;
        case FetchStrategy.Optimized:
          // We only need to fetch from the data source if Entities aren't in the cache
          if (EntityManager.IsConnected == false || EntityManager.QueryCache.Contains(ServerQuery)) {
            CompletedSynchronously = true;
            ExecuteFind(Guid.Empty); // We've already gotten the results, just requery
          } else {
            EntityManager.ExecuteFetch(this);
          }
          break;
        default:
          // Every other fetch strategy goes to the data source.
          EntityManager.ExecuteFetch(this);
          break;
      }
    }

    public override void ExecuteFind(Guid queryGuid) {
      // Throws before the cache is touched if the type has no key.
      CheckIfFindable();

      EntityQuery localQuery = GetLocalEntityQuery();
      object results = localQuery.ExecuteCacheQuery();

      var serverEntityQuery = ServerQuery as ServerEntityQuery;
      // A Skip/Take page, or an execute query, does not list every match. An entity missing from
      // such results is not proven stale, so ghosts are only detached for full result sets.
      var saveGhosts = (serverEntityQuery != null) && !serverEntityQuery.UsesSkipOrTake && !serverEntityQuery.IsExecuteQuery;
      if (saveGhosts)
        DetachGhosts(results, queryGuid);
      Result = results;
    }

    #endregion

    /// <summary>
    /// Ensures that the query type is an EntityType or has the KeyAttribute. Throws an exception
    /// if an anonymous type query is being executed.
    /// </summary>
    private void CheckIfFindable(){
      if (EntityMetadata.IsEntityType(EntityQuery.QueryableType) == false) {
        var msg = String.Format("Unable to execute a cache only query for type: '{0}' because it is not a cacheable type. Think about marking one or more properties on this class with the [Key] attribute",
          EntityQuery.QueryableType);
        throw new Exception(msg);
      }
    }

    /// <summary>
    /// Remove the Entities that do not match query results. Entities are considered ghosts if
    /// the CachedQueryId does not match the query Guid.
    /// </summary>
    /// <param name="results">Entities from cache matching query criteria without Skip or Take</param>
    /// <param name="queryGuid">ID of the EntityQuery</param>
    private void DetachGhosts(object results, Guid queryGuid) {
      // The cache-only paths pass Guid.Empty, so nothing is ever detached there.
      if (queryGuid == Guid.Empty) return;
      if (results == null) return; 

      var resultsType = results.GetType();
      // A single entity is checked directly. Anonymous results are deconstructed and walked
      // recursively. A List of entities is pruned in place. Object arrays are recursed into. Any
      // other shape is left untouched.
      if (resultsType.IsCompatibleWith(typeof(Entity))) {
        DetachIfGhostEntity(EntityAspect.Wrap(results), queryGuid);
      } else if (resultsType.IsAnonymousType(true)) {
        var entities = AnonymousFns.Deconstruct(results, true);
        DetachGhosts(entities, queryGuid);
      } else if (resultsType.IsGenericType && resultsType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>)) {
        var genericArgInfo = resultsType.GetGenericArguments().First();
        if (genericArgInfo.IsCompatibleWith(typeof(Entity))) {
          var list = (IList)results;
          // ToList finishes detaching before any removal, so the list is never modified while it
          // is being enumerated.
          var ghostList = (from e in list.Cast<Entity>()
                           where DetachIfGhostEntity(e.EntityAspect, queryGuid)
                           select e).ToList();
          if (ghostList.Count > 0) {
            ghostList.ForEach(g => list.Remove(g)); 
          }
        } else if (genericArgInfo.IsAnonymousType(true)) {
          // results not an Entity but might be anonymous type that contains entities
          var deconstructedLists = AnonymousFns.DeconstructMany((IEnumerable)results, true, genericArgInfo);
          foreach (var rList in deconstructedLists) {
            foreach (var item in rList) {
              DetachGhosts(item, queryGuid);
            }
          }
        }
      } else if (results is object[]) {
        foreach (var r in (object[]) results) {
          DetachGhosts(r, queryGuid);
        }
      }
    }

    /// <summary>
    /// Removes Entity from cache if query does not match and it is not being edited
    /// </summary>
    /// <param name="wrapper">Entity potentially detached as result of query or exists in an accumulated gesture</param>
    /// <returns>True if deletion logic succeeded</returns>
    private bool DetachIfGhostEntity(EntityAspect wrapper, Guid queryGuid) {
      // A matching id means the entity came back in these results. Only Unchanged entities are
      // removed, so pending edits survive. Returns true only when the entity was removed.
      if (wrapper.CurrentQueryId == queryGuid)
        return false;

      if (wrapper.EntityState == EntityState.Unchanged) {
        wrapper.RemoveFromManager();
        return true;
      } 
      
      return false;
    }

    private EntityQuery GetLocalEntityQuery() {
      // Clones the query when it is bound to another manager, so assigning EntityManager leaves
      // the caller's query as it was.
      if (EntityQuery.ExecutingEntityManager == EntityManager) {
        return EntityQuery;
      } else {
        var result = (EntityQuery)EntityQuery.Clone();
        result.EntityManager = EntityManager;
        return result;
      }
    }

    private EntityQuery EntityQuery {
      get { return (EntityQuery)(object)Query; }
    }
  }
}
