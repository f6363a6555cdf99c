/*
 * Holds the shared state of a query finder: the entity manager, the query and its strategy, async
 * flags, the result and the changed objects. Subclasses must call Initialize first, because
 * QueryStrategy reads EntityManager. When the query carries no strategy, Initialize falls back on
 * the manager's default. Execute, ExecuteFind and the server query members are left to subclasses.
 */
using FensaFen.Core;
using System;
using System.Collections;
using System.Windows;

namespace FensaFen.EntityModel {
  public abstract class AbstractEntityFinder : IEntityFinder {
    private QueryStrategy _queryStrategy;
    private FetchStrategy _resolvedFetchStrategy;

    public abstract IEntityQuery ServerQuery { get; }
    public abstract IEntityQuerySurrogate ServerQuerySurrogate { get; }

    public abstract void Execute();
    public abstract void ExecuteFind(Guid queryGuid);

    protected void Initialize(EntityManager manager, IEntityQuery query) {
      EntityManager = manager;
      Query = query;
      if (query.QueryStrategy != null) {
        QueryStrategy = query.QueryStrategy;
      } else {
        QueryStrategy = manager.DefaultQueryStrategy;
      }
    }

    /// <summary>
    /// Gets the reference to the <see cref="IEntityQuery"/> that defines the query
    /// </summary>
    public IEntityQuery Query {
      get;
      protected set;
    }

    public virtual EntityManager EntityManager {
      get;
      protected set;
    }
    public virtual QueryStrategy QueryStrategy {
      // While the manager is executing a cache query, CacheOnly is returned instead of the stored
      // strategy, but the stored value is kept and returns once that flag clears.
      get { return (this.EntityManager.IsExecutingCacheQuery) ? QueryStrategy.CacheOnly : _queryStrategy; }
      protected set { _queryStrategy = value; }
    }

    public virtual Boolean IsExecuteQuery {
      get { return false; }
    }

    public virtual Boolean IsAsync {
      get;
      set;
    }

    public Boolean CompletedSynchronously {
      get;
      set;
    }

    public virtual bool Cancelled {
      get;
      set;
    }

    /// <summary>
    /// Returns true only when a non-empty guid is given, the entity's CurrentQueryId differs from
    /// it, and the entity is not in the Added state; for example Guid.Empty gives false for any
    /// entity.
    /// </summary>
    public Boolean IsGhostCandidate(EntityWrapper entity, Guid guid) {
      if (guid == Guid.Empty) return false;
      if (entity.CurrentQueryId == guid) return false;
      if (entity.EntityState == EntityState.Added) return false;
      return true;
    }

    public object Result {
      get;
      set;
    }

    public IList ChangedObjects {
      get;
      set;
    }

    /// <summary>
    /// Only Result is cleared; ChangedObjects, WasFetched and ResolvedFetchStrategy keep their
    /// values.
    /// </summary>
    public void Reset() {
      Result = null;
    }

    public Boolean WasFetched {
      get;
      set;
    }

    public FetchStrategy ResolvedFetchStrategy {
      get { return _resolvedFetchStrategy; }
      set { _resolvedFetchStrategy = value; }
    }
  }

}
