using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace FensaFen.EntityModel {
  /// <summary>
  /// EventArgs that can be passed via events rasied by EntityManager whenever a query is made.
  /// </summary>
  /// <typeparam name="T">Type of entities to be returned from query.</typeparam>
  public class EntityQueriedEventArgs<T> : BaseEntityQueriedEventArgs<IEnumerable<T>> {
    private QueryResultsList<T> _results;
    /// <summary>
    /// Kept as a replaceable delegate rather than a direct call, so internal code can swap in
    /// another way of producing results.
    /// </summary>
    internal Func<EntityQueriedEventArgs<T>, IEnumerable<T>> GetResultsFn = GetResults;

    /// <summary>
    /// Construct an instance with a Query and userState.
    /// </summary>
    /// <param name="query">IEntityQuery associated with query.</param>
    /// <param name="userState">User supplied optional value.</param>
    public EntityQueriedEventArgs(IEntityQuery<T> query, object userState)
      : base(query, userState) {
    }

    #region internal

    /// <summary>
    /// Construct an instance with a Query results and userState.
    /// </summary>
    /// <param name="workState">IEntityQuery results.</param>
    /// <param name="userState">User supplied optional value.</param>
    internal EntityQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }

    /// <summary>
    /// Builds a typed copy from untyped arguments; only work state and user state carry over, and
    /// the finder does not.
    /// </summary>
    internal EntityQueriedEventArgs(EntityQueriedEventArgs args)
      : base(args.WorkState, args.UserState) {

    }

    internal EntityQueriedEventArgs ToUntypedEventArgs() {
      var untyped = new EntityQueriedEventArgs(WorkState, UserState);
      untyped.IThis.Finder = this.IThis.Finder;
      return untyped;
    }
    #endregion


    /// <summary>
    /// Returns query that started the async operation.
    /// </summary>
    public IEntityQuery<T> Query {
      get { return (IEntityQuery<T>) UntypedQuery; }
    }

    /// <summary>
    /// Property representing the results to the query. 
    /// Equivalent to query.Execute().
    /// </summary>
    public IEnumerable<T> Results {
      get {
        if (HasError) {
          throw Error;
        }
        // The list is created lazily and handed out even before completion, so a binding can hold
        // it and receive a Reset event when it fills.
        if (_results == null) {
          _results = new QueryResultsList<T>();
        }
        // Populates at most once, and only after completion; reads made earlier return the empty
        // list, and an error is rethrown before this point.
        if (!_results.IsPopulated && IsCompleted) {
          _results.Populate(GetResultsFn(this));
        }
        return _results;
      }
      // Assigning Results always throws; results enter only through population.
      internal set {
        throw new NotImplementedException();
      }
    }

    private static IEnumerable<T> GetResults(EntityQueriedEventArgs<T> args) {
      return EntityManager.CastResults<T>(args.IThis.Finder);
    }
  }


  /// <summary>
  /// EventArgs that can be passed via events rasied by EntityManager whenever a query is made.
  /// </summary>
  public class EntityQueriedEventArgs : BaseEntityQueriedEventArgs<IEnumerable> {
    private QueryResultsList<object> _results;
    internal Func<EntityQueriedEventArgs, IEnumerable<object>> GetResultsFn = GetResults;

    /// <summary>
    /// Construct an instance with a Query and userState.
    /// </summary>
    /// <param name="query">IEntityQuery associated with query.</param>
    /// <param name="userState">User supplied optional value.</param>
    public EntityQueriedEventArgs(IEntityQuery query, object userState)
      : base(query, userState) {
    }

    #region internal

    /// <summary>
    /// Construct an instance with a Query results and userState.
    /// </summary>
    /// <param name="workState">IEntityQuery results.</param>
    /// <param name="userState">User supplied optional value.</param>
    internal EntityQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }

    internal static EntityQueriedEventArgs ToSyncEventArgs(IEntityFinder finder) {
      // Wraps a finder that has already run as a completed work state carrying no error, so the
      // results can be read at once.
      AsyncEventArgs.AsyncWorkState workState = new AsyncEventArgs.AsyncWorkState(null, finder.Cancelled, true, true, false);
      var evtArgs = new EntityQueriedEventArgs(workState, null);
      evtArgs.IThis.Finder = finder;
      return evtArgs;
    }
    #endregion


    /// <summary>
    /// Returns query that started the async operation.
    /// </summary>
    public virtual IEntityQuery Query {
      get { return UntypedQuery; }
    }

    /// <summary>
    /// Property representing the results to the query.  
    /// Equivalent to query.Execute().
    /// </summary>
    public IEnumerable Results {
      get {
        if (HasError) {
          throw Error;
        }
        if (_results == null) {
          _results = new QueryResultsList<object>();
        }
        if (!_results.IsPopulated && IsCompleted) {
          _results.Populate(GetResultsFn(this));
        }
        return _results;
      }
    }

    private static IEnumerable<object> GetResults(EntityQueriedEventArgs args) {
      // A query run for a single object holds one value, which is wrapped in a one-item list so
      // Results stays enumerable.
      if (args.IThis.Finder.IsExecuteQuery) {
        return new List<object> { args.IThis.Finder.Result };
      } else {
        return EntityManager.GetEnumerableResults(args.IThis.Finder).Cast<object>();
      }
    }



    /// <summary>
    /// Unlike Results, this fills the list without checking IsPopulated; calling it on a list that
    /// is already filled appends a second copy of the items.
    /// </summary>
    internal void SetResults(IEnumerable results) {
      if (_results == null) {
        _results = new QueryResultsList<object>();
      }
      _results.Populate(results.Cast<object>());
    }

  }

  /// <summary>
  /// A QueryResultsList is read-only collection that raises a collection-changed event on mutations.  
  /// </summary>
  public class QueryResultsList<T> : ReadOnlyCollection<T>, INotifyCollectionChanged {

    /// <summary>
    /// Construct an instance.
    /// </summary>
    internal QueryResultsList() : base(new List<T>()) {
      IsPopulated = false;
    }


    /// <summary>
    /// Appends the items and then raises one Reset event, so listeners rebind to the whole list
    /// instead of tracking single inserts.
    /// </summary>
    internal void Populate(IEnumerable<T> items) {
      ((List<T>) Items).AddRange(items);
      IsPopulated = true;
      OnCollectionChanged();
    }


    /// <summary>
    /// Returns whether QueryResultsList is populated.  
    /// </summary>
    public bool IsPopulated { get; private set; }

    /// <summary>
    /// Event that is raised on collection mutations.
    /// </summary>
    public event NotifyCollectionChangedEventHandler CollectionChanged;

    /// <summary>
    /// Raises the CollectionChanged event.
    /// </summary>
    protected void OnCollectionChanged() {
      var handler = CollectionChanged;
      if (handler != null) {
        handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      }
    }
  }
}
