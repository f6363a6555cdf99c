/*
 * Declares the contract for running a query through a finder: it exposes the query, its strategy
 * and server-side form, runs synchronously or by query id, and carries its result, changed objects
 * and resolved fetch strategy as settable state.
 */
using System;
using System.Collections;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Executes a query.
  /// </summary>
  public interface IEntityFinder {
    IEntityQuery Query { get; }
    QueryStrategy QueryStrategy { get; }
    IEntityQuery ServerQuery { get; }
    IEntityQuerySurrogate ServerQuerySurrogate { get; }
    bool IsExecuteQuery { get; }
    void Execute();
    void ExecuteFind(Guid queryId);
    bool IsAsync { get; set; }
    bool CompletedSynchronously { get; set; }
    bool Cancelled { get; set; }
    void Reset();
    object Result { get; set; }
    IList ChangedObjects { get; set; }
    bool WasFetched { get; set; }
    FetchStrategy ResolvedFetchStrategy { get; set; }
  }

  /// <summary>
  /// Internal event-argument shape pairing a finder with a collection of interim data-query
  /// results.
  /// </summary>
  internal interface IEntityQueriedEventArgs {
    IEntityFinder Finder { get; set; }
    DataQueryResultCollection InterimResults { get; set; }
  }
}
