using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Base class for event arguments that allow an operation to be cancelled.
  /// </summary>
  public abstract class CancelEventArgs : EventArgs {

    /// <summary>
    /// Constructs an instance that is not cancelled.
    /// </summary>
    public CancelEventArgs() {
    }

    /// <summary>
    /// Constructs an instance with the given cancel state.
    /// </summary>
    /// <param name="cancel">Whether the operation should be cancelled.</param>
    public CancelEventArgs(bool cancel) {
      Cancel = cancel;
    }

    /// <summary>
    /// Whether the operation should be cancelled.
    /// </summary>
    public bool Cancel { get; set; }
  }

  /// <summary>
  /// Arguments for <see cref="EntityManager.EntityEntityQuerying"/> event.
  /// </summary>
  public class EntityQueryingEventArgs : CancelEventArgs {
    /// <summary>
    /// Constructs an instance from the <see cref="Finder"/>.
    /// </summary>
    /// <param name="query"></param>
    public EntityQueryingEventArgs(IEntityQuery query) {
      Query = query;
    }

    /// <summary>
    /// The <see cref="IEntityQuery"/> for this event.
    /// </summary>
    public IEntityQuery Query { get; set; }
  }

  /// <summary>
  /// Base class for all query events.
  /// </summary>
  public abstract class BaseEntityQueriedEventArgs<T> : AsyncEventArgs<T>, IEntityQueriedEventArgs {
    private IEntityQuery _query;

    /// <summary>
    /// Constructs an instance from the <see cref="Finder"/> and <paramref name="userState"/>.
    /// </summary>
    /// <param name="query"></param>
    /// <param name="userState"></param>
    protected BaseEntityQueriedEventArgs(IEntityQuery query, object userState)
      : base(userState) {
        // An explicitly given query takes precedence over the finder's query.
        UntypedQuery = query;
    }

    /// <summary>
    /// Constructs an empty instance with only a <paramref name="userState" />.
    /// </summary>
    /// <param name="userState"></param>
    protected BaseEntityQueriedEventArgs(object userState)
      : base(userState) {
    }

    /// <summary>
    /// Constructs an instance from the <see cref="AsyncWorkState"/> and <paramref name="userState"/>.
    /// </summary>
    /// <param name="workState"></param>
    /// <param name="userState"></param>
    protected BaseEntityQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }

    // Separate property used to avoid potential name being hidden in derived classes.
    internal IEntityQueriedEventArgs IThis { get { return this; } }

    /// <summary>
    /// The untyped <see cref="IEntityQuery"/> for this event.
    /// </summary>
    protected internal IEntityQuery UntypedQuery { 
      get {
        // Falls back to the finder's query when none was set; this throws if the finder is also
        // unset.
        return _query ?? IThis.Finder.Query;
      }
      set {
        _query = value;
      }
    }

    /// <summary>
    /// The list of objects that were changed in this query.
    /// </summary>
    /// <value>The changed entities.</value>
    public IList<object> ChangedEntities {
      get {
        // Reading the changed entities of a failed query rethrows its error.
        if (HasError) throw Error;
        if (_changedEntities == null) {
          // A list is used as is, without copying; other sequences are copied once, and null
          // becomes an empty list.
          if (IThis.Finder.ChangedObjects is IList<object>) {
            _changedEntities = (IList<object>)IThis.Finder.ChangedObjects;
          } else if (IThis.Finder.ChangedObjects == null) {
            _changedEntities = Enumerable.Empty<object>().ToList();
          } else {
            _changedEntities = IThis.Finder.ChangedObjects.Cast<object>().ToList();
          }
        }
        // The result is cached on first read, so later changes to the finder's objects are not
        // reflected.
        return _changedEntities;
      }
    }

    private IList<object> _changedEntities;

    #region IResultsArgs methods and properties
    
    /// <summary>
    /// Whether the cache was searched prior to the query being executed on the server.
    /// </summary>
    public bool WasFetched {
      get { return IThis.Finder.WasFetched; }
    }

    /// <summary>
    /// The actual FetchStrategy applied to the fetch of this query. 
    /// </summary>
    /// <remarks>
    /// The FetchStrategy that the original query specified may be a composite fetch
    /// strategy. The ResolvedFetchStrategy is the actual FetchStrategy used to fetch
    /// the query after any compositions have been resolved.
    /// </remarks>
    public FetchStrategy ResolvedFetchStrategy {
      get { return IThis.Finder.ResolvedFetchStrategy; }
    }
    #endregion

    #region IEntityQueriedEventArgs methods and properties
    /// <summary>
    /// Explicit interface members, so Finder and InterimResults stay off the public surface of the
    /// args; IThis reaches them.
    /// </summary>
    IEntityFinder IEntityQueriedEventArgs.Finder {
      get;
      set;
    }

    DataQueryResultCollection IEntityQueriedEventArgs.InterimResults {
      get;
      set;
    }
    #endregion
  }
}
