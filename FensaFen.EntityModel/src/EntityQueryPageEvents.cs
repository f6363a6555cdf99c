using FensaFen.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// An args to pass along for the EntityQueryPageChanging event
  /// </summary>
  public class EntityQueryPageChangingEventArgs : CancelEventArgs {

    /// <summary>
    /// Ctor - constructs an instance for the supplied pageIndex
    /// </summary>
    /// <param name="pageIndex">The pageIndex</param>
    public EntityQueryPageChangingEventArgs(int pageIndex) {
      PageIndex = pageIndex;
    }

    /// <summary>
    /// The requested page index
    /// </summary>
    public int PageIndex { get; private set; }
  }

  /// <summary>
  /// An args to pass along for the EntityQueryPageChanged event
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class EntityQueryPageChangedEventArgs<T> : EventArgs {

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="pageIndex">The page number of the page that was just added to the query</param>
    /// <param name="results">The results of the page</param>
    public EntityQueryPageChangedEventArgs(int pageIndex, List<T> results) {
      PageIndex = pageIndex;
      Results = results;
    }

    /// <summary>
    /// The page number of the page that was just added to the query
    /// </summary>
    public int PageIndex { get; private set; }

    /// <summary>
    /// The results of the query for this page
    /// </summary>
    public List<T> Results { get; private set; }

  }

  /// <summary>
  /// An args to pass along for the EntityQueryPageFetching event
  /// </summary>
  public class EntityQueryPageFetchingEventArgs<T> : EventArgs {

    public EntityQueryPageFetchingEventArgs(IEntityQuery<T> query, int pageIndex) {
      Query = (EntityQuery<T>) query;
      PageIndex = pageIndex;
    }

    /// <summary>
    /// The query that is attempting to fetch a page
    /// </summary>
    public EntityQuery<T> Query { get; private set; }

    /// <summary>
    /// The page that the query is attempting to retrieve
    /// </summary>
    public int PageIndex { get; private set; }

  }

  /// <summary>
  /// Holds the returned paging result. Args are always wrapped in PageChangedOperation when returned to
  /// the caller.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class PageChangedOperation<T> : INotifyCompleted {
    private bool _isCompleted;
    private CoroutineOperation _coOp;
    private Action<INotifyCompletedArgs> _notifyCompletedAction;
    private EntityQueryPageChangedEventArgs<T> _pcArgs;

    // used if already fetched on server.
    internal PageChangedOperation(List<T> results, int pageIndex) {
      IsCompleted = true;
      // called executeQuery and have server return a pageResult
      // so calling back already completes.
      if (results == null) results = Enumerable.Empty<T>().ToList();
      // A null result list becomes an empty list, so Results and PageWasFound never meet null on
      // this path.
      PcArgs = new EntityQueryPageChangedEventArgs<T>(pageIndex, results);
    }

    // used if retrieved from a client query call to executePendingQuery
    internal PageChangedOperation(CoroutineOperation coOp) {
      _coOp = coOp;
      // Completion is driven by the coroutine; pending Completed handlers and the WhenCompleted
      // callback fire once it finishes.
      _coOp.Completed += (s, e) => OnCompleted();
    }

    /// <summary>
    /// The results of the paging query.
    /// </summary>
    public List<T> Results { get { return this.PcArgs.Results; } }

    /// <summary>
    /// The page index for this page
    /// </summary>
    public int PageIndex { get { return this.PcArgs.PageIndex; } }

    /// <summary>
    /// Returns true whenever the page was actually found.
    /// </summary>
    public bool PageWasFound {
      get {
        // Before the coroutine completes there are no args, so the page counts as not found rather
        // than throwing.
        if (PcArgs == null) return false;
        return PcArgs.Results.Any();
      }
    }

    /// <summary>
    /// Provides the page changed event after query is completed.
    /// </summary>
    public event EventHandler<EntityQueryPageChangedEventArgs<T>> Completed {
      add {
        // A handler added after completion runs at once, on the caller's thread, and is never
        // stored.
        if (this.IsCompleted) {
          value(this, PcArgs);
        }
        else {
          this._completedHandler += value;
        }
      }
      remove { this._completedHandler -= value; }
    }

    /// <summary>
    /// Whether this operation is complete. Completion may be notified by <see cref="Completed"/> event
    /// or from <see cref="INotifyCompleted.WhenCompleted"/>.
    /// </summary>
    public bool IsCompleted {
      get {
        if (_isCompleted) return true;
        // For the already-fetched constructor _isCompleted is true, so _coOp, which is null there,
        // is never read.
        return _coOp.IsCompleted;
      }
      set {
        _isCompleted = value;
      }
    }

    void INotifyCompleted.WhenCompleted(Action<INotifyCompletedArgs> notifyCompletedAction) {
      if (IsCompleted) {
        // The notification carries no error and no cancellation; callers read the page from this
        // object itself.
        var args = new AsyncEventArgs(null, false, null);
        notifyCompletedAction(args);
      }
      else {
        // Only one WhenCompleted callback is kept; a second registration replaces the first.
        _notifyCompletedAction = notifyCompletedAction;
      }
    }

    /// <summary>
    /// Notifies the pending completion handlers.
    /// </summary>
    protected void OnCompleted() {
      if (_completedHandler != null) {
        _completedHandler(this, PcArgs);
        // Handlers are cleared after firing so each runs at most once.
        _completedHandler = null;
      }
      if (_notifyCompletedAction != null) {
        _notifyCompletedAction(new AsyncEventArgs(null, false, null));
        _notifyCompletedAction = null;
      }
    }

    internal EntityQueryPageChangedEventArgs<T> PcArgs {
      get {
        // Args are taken lazily from the last notification item, which must be a
        // PageChangedOperation of the same T, otherwise the cast throws.
        if ((_pcArgs == null) && _coOp.IsCompleted) {
          var mainOpResult = (PageChangedOperation<T>) _coOp.NotificationItems.Last();
          _pcArgs = mainOpResult.PcArgs;
        }
        return _pcArgs;
      }
      set {
        _pcArgs = value;
      }
    }

    private event EventHandler<EntityQueryPageChangedEventArgs<T>> _completedHandler;
  }

}
