using System;
using System.Collections;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A abstract mechanism for querying data from Entity Framework DataSources.
  /// </summary>
  public abstract class AbstractEntityFinder : IEntityFinder {

    public abstract IEntityQuery ServerQuery { get; }
    public abstract IEntityQuerySurrogate ServerQuerySurrogate { get; }
    public abstract void Execute();
    public abstract void ExecuteFind(Guid queryGuid);

    /// <summary>
    /// Sets manager and query before the strategy because the fallback reads
    /// manager.DefaultQueryStrategy; a null query or manager throws here.
    /// </summary>
    protected void Initialize(EntityManager manager, IEntityQuery query) {
      EntityManager = manager;
      Query = query;

      if (query.QueryStrategy != null) {
        // If the query says which QueryStrategy then use that.
        QueryStrategy = query.QueryStrategy;
      } else {
        // Otherwise, use the default QueryStrategy
        QueryStrategy = manager.DefaultQueryStrategy;
      }
    }

    /// <summary>
    /// The Query instance that originated the EntityFinder.
    /// </summary>
    /// <value>The query.</value>
    public IEntityQuery Query { get; protected set; }

    /// <summary>
    /// The EntityManager on which this EntityFinder will operate.
    /// </summary>
    public virtual EntityManager EntityManager { get; protected set; }

    private QueryStrategy _queryStrategy;
    /// <summary>
    /// While the manager is executing a cache query this always reports CacheOnly, whatever
    /// strategy was stored, so the stored value only applies outside that window.
    /// </summary>
    public virtual QueryStrategy QueryStrategy {
      get {
        if (EntityManager.IsExecutingCacheQuery) {
          return QueryStrategy.CacheOnly;
        } else {
          return _queryStrategy;
        }
      }
      protected set {
        _queryStrategy = value;
      }
    }

    public virtual bool IsExecuteQuery {
      get {
        return false;
      }
    }

    public virtual bool IsAsync { get; set; }

    public bool CompletedSynchronously { get; set; }

    public virtual bool Cancelled { get; set; }

    /// <summary>
    /// An entity is a ghost candidate only for a non-empty query id that it was not already stamped
    /// with, and never when it is in the Added state.
    /// </summary>
    public bool IsGhostCandidate(EntityAspect entity, Guid guid) {
      if (guid == Guid.Empty) {
        return false;
      }
      if (entity.CurrentQueryId == guid) {
        return false;
      }
      if (entity.EntityState == EntityState.Added) {
        return false;
      }
      return true;
    }

    public object Result { get; set; }

    public IList ChangedObjects { get; set; }

    /// <summary>
    /// Clears only Result; ChangedObjects, WasFetched and the fetch strategy keep their values.
    /// </summary>
    public void Reset() {
      Result = null;
    }

    public bool WasFetched { get; set; }

    private FetchStrategy _resolvedFetchStrategy;
    public FetchStrategy ResolvedFetchStrategy {
      get {
        return _resolvedFetchStrategy;
      }
      set {
        _resolvedFetchStrategy = value;
      }
    }

  }
}
