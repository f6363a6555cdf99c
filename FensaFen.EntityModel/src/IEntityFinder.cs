using System;
using System.Collections;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A mechanism for querying data from Entity Framework DataSources.
  /// </summary>
  public interface IEntityFinder {

    /// <summary>
    /// Members not documented below mirror AbstractEntityFinder.
    /// </summary>
    IEntityQuery ServerQuery { get; }
    IEntityQuerySurrogate ServerQuerySurrogate { get; }

    /// <summary>
    /// Internal, not for use by application developers.
    /// </summary>
    void Execute();

    void ExecuteFind(Guid queryGuid);

  /// <summary>
  /// The Query instance that originated the EntityFinder.
  /// </summary>
  /// <value>The query.</value>
  IEntityQuery Query { get; }

    /// <summary>
    /// The <see cref="EntityManager"/> for this query.
    /// </summary>
    EntityManager EntityManager { get; }

    /// <summary>
    /// The query strategy which will be applied when this query is executed.  By default, this
    /// property has the same value as the <see cref="EntityManager.DefaultQueryStrategy"/>.
    /// </summary>
    QueryStrategy QueryStrategy { get; }

    /// <summary>
    /// Whether this query should be executed against the DataSource.  This property corresponds
    /// directly to the <see cref="Query.ExecuteQuery"/> property of the query returned
    /// from <see cref="Query"/>.
    /// </summary>
    bool IsExecuteQuery { get; }

    /// <summary>
    /// Whether this query will be executed asynchronously.
    /// </summary>
    bool IsAsync { get; set; }

    /// <summary>
    /// Whether the query was completed synchronously.
    /// </summary>
    bool CompletedSynchronously { get; set; }

    /// <summary>
    /// Whether the query has been cancelled.
    /// </summary>
    bool Cancelled { get; set; }

    /// <summary>
    /// Determines whether the specified entity is a ghost candidate.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <param name="guid">The GUID.</param>
    /// <returns>
    /// 	<c>true</c> if the specified entity is a ghost candidate; otherwise, <c>false</c>.
    /// </returns>
    bool IsGhostCandidate(EntityAspect entity, Guid guid);
    
    /// <summary>
    /// The result returned from the server at the conclusion of the query.
    /// This value can be either a list of changed objects, or the result of the query if it is
    /// not an EntityQuery with no modifiers.
    /// </summary>
    /// <value>The result.</value>
    object Result { get; set; }
    /// <summary>
    /// The fetch strategy settled for this execution, read back after the query runs.
    /// </summary>
    FetchStrategy ResolvedFetchStrategy { get; set; }

    /// <summary>
    /// The changed objects returned from the server; EntityManager assigns them after a fetch.
    /// </summary>
    IList ChangedObjects {get; set;}
    bool WasFetched { get; set; } 
    void Reset();
  }
}
