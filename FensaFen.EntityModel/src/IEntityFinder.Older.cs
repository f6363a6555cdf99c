using System;
using System.Collections;
using FensaFen.Core;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Interface for an internal utility class that performs Querying.
  /// </summary>
  public interface IEntityFinder {

    /// <summary>
    /// Returns the Query associated with this QueryFinder
    /// </summary>
    IEntityQuery Query { get; }

    /// <summary>
    /// For a StoredProcQuery the fetch strategy here is always DataSourceOnly.
    /// </summary>
    QueryStrategy QueryStrategy { get; }

    IEntityQuery ServerQuery { get; }

    /// <summary>
    /// The surrogate is the form of the query sent to the service.
    /// </summary>
    IEntityQuerySurrogate ServerQuerySurrogate { get; }

    /// <summary>
    /// Indicates whether or not this is a query that will actually hit the database.
    /// </summary>
    Boolean IsExecuteQuery { get; }

    /// <summary>
    /// Execute the query.
    /// </summary>
    void Execute();

    /// <summary>
    /// queryId identifies this execution of the query.
    /// </summary>
    void ExecuteFind(Guid queryId);

    /// <summary>
    /// Whether this is an async query.
    /// </summary>
    Boolean IsAsync { get; set; }

    /// <summary>
    /// If an async query, whether it completed synchronously.
    /// </summary>
    Boolean CompletedSynchronously { get; set; }

    /// <summary>
    /// Whether the query was cancelled.
    /// </summary>
    Boolean Cancelled { get; set; }

    /// <summary>
    /// Reset the query.
    /// </summary>
    void Reset();

    /// <summary>
    /// Actual result of the query.
    /// </summary>
    Object Result { get; set; }

    IList ChangedObjects { get; set; }

    Boolean WasFetched { get; set; }

    /// <summary>
    /// May differ from QueryStrategy's fetch strategy once resolved for execution.
    /// </summary>
    FetchStrategy ResolvedFetchStrategy { get; set; }
  }

}
