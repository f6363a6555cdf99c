using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Class to track the results of a page fetch in a PagedQueryBehavior
  /// </summary>
  public class PageChangedOperation<T> : INotifyCompleted {

    private bool _isCompleted;
    private CoroutineOperation _coOp;
    private EntityQueryPageChangedEventArgs<T> _pcArgs;

    delegate void NotifyCompletedDelegate(INotifyCompletedArgs args);
    
    /// <summary>
    /// Already-finished form: used when the page is known without a server trip, so handlers
    /// attached later fire at once.
    /// </summary>
    internal PageChangedOperation(List<T> results, int pageIndex) {
      IsCompleted = true;
      // A null result list becomes an empty list, so Results is never null for this form and
      // PageWasFound returns false.
      if (results == null) {
        results = Enumerable.Empty<T>().ToList();
      }
      PcArgs = new EntityQueryPageChangedEventArgs<T>(pageIndex, results);
    }

    /// <summary>
    /// Pending form: the outcome is read lazily from the coroutine once it finishes, through
    /// PcArgs.
    /// </summary>
    internal PageChangedOperation(CoroutineOperation coOp) {
      _coOp = coOp;
      // Completion of the coroutine drives OnCompleted, which notifies both kinds of subscriber
      // once.
      coOp.Completed += (s, e) => OnCompleted();
    }

    /// <summary>
    /// Cancels this operation.
    /// </summary>
    public void Cancel() {
      // The already-finished form has no coroutine, so Cancel does nothing there.
      if (_coOp != null) {
        _coOp.Cancel();
      }
    }

    /// <summary>
    /// Checks whether the operation can be cancelled by calling Cancel().
    /// </summary>
    /// <value>
    /// true if this operation can be cancelled by calling Cancel(); otherwise, false.
    /// </value>
    public bool CanCancel {
      get {
        if (IsCompleted) return false;
        return true;
      }
    }

    /// <summary>
    /// Checks WorkState.Cancelled
    /// </summary>
    /// <seealso cref="AsyncArgs.Cancelled" />
    /// <value>
    /// <c>true</c> if this instance is page changed cancelled; otherwise, <c>false</c>.
    /// </value>
    public bool Cancelled {
      // Reading this before the operation completes finds PcArgs still null and returns false.
      get { return PcArgs != null && PcArgs.Cancelled; }
      protected internal set { PcArgs.Cancelled = value;  }
    }

    /// <summary>
    /// Gets the results.
    /// </summary>
    /// <value>
    /// The results.
    /// </value>
    public List<T> Results {
      get { return PcArgs.Results; }
    }

    /// <summary>
    /// Gets the index of the page.
    /// </summary>
    /// <value>
    /// The index of the page.
    /// </value>
    public int PageIndex {
      get { return PcArgs.PageIndex; }
    }

    /// <summary>
    /// Checks <i>true</i> if the requested page has records.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the page was found; otherwise, <c>false</c>.
    /// </value>
    public bool PageWasFound {
      get {
        if (PcArgs == null) return false;
        return PcArgs.Results != null && PcArgs.Results.Any();
      }
    }

    /// <summary>
    /// The PageChanged event
    /// </summary>
    public event EventHandler<EntityQueryPageChangedEventArgs<T>> Completed {
      // Subscribing after completion calls the handler at once instead of queuing it, so late
      // subscribers are not lost.
      add {
        if (IsCompleted) {
          value(this, PcArgs);
        } else {
          _completedHandler += value;
        }
      }
      remove { _completedHandler -= value; }
    }
    
    /// <summary>
    /// Check whether this operation has completed.
    /// </summary>
    /// <remarks>
    /// If this operation has completed, an invocation of any of the 
    /// event handlers assigned to the <see cref="Completed" /> event
    /// occurs immediately.
    /// </remarks>
    /// <value>true if this operation is completed; otherwise, false.</value>
    public bool IsCompleted {
      get {
        if (_isCompleted) return true;
        // For the already-finished form _isCompleted is true, so _coOp, which is null there, is
        // never reached.
        return _coOp.IsCompleted;
      }
      set { _isCompleted = value; }
    }

    /// <summary>
    /// Same rule as Completed: run now if finished, otherwise queue until OnCompleted.
    /// </summary>
    void INotifyCompleted.WhenCompleted(Action<INotifyCompletedArgs> notifyCompletedAction) {
      if (IsCompleted) {
        notifyCompletedAction(this.PcArgs);
      } else {
        _notifyCompletedDelegate += new NotifyCompletedDelegate(notifyCompletedAction);
      }
    }

    // Notifier resolver
    private event EventHandler<EntityQueryPageChangedEventArgs<T>> _completedHandler;
    private NotifyCompletedDelegate _notifyCompletedDelegate;

    /// <summary>
    /// Called when [completed].
    /// </summary>
    protected void OnCompleted() {

      // Each handler list is cleared after it runs so a second completion cannot notify the same
      // subscribers twice.
      if (_completedHandler != null) {
        _completedHandler(this, PcArgs);
        _completedHandler = null;
      }
      if (_notifyCompletedDelegate != null) {
        _notifyCompletedDelegate(PcArgs); 
        _notifyCompletedDelegate = null;
      }
      // The error is checked only after every callback has run, so a callback can mark it handled
      // and stop the throw.
      HandleError(PcArgs);
    }

    private void HandleError(EntityQueryPageChangedEventArgs<T> pcArgs) {
      // error handling happens AFTER the callback is given a chance to handle it (and mark it as handled = true)
      if (pcArgs.HasError && !pcArgs.IsErrorHandled) {
        throw pcArgs.Error;
      }
    }

    internal EntityQueryPageChangedEventArgs<T> PcArgs {
      get {
        // Built once, on the first read after the coroutine finishes; before that this returns
        // null.
        if (_pcArgs == null && _coOp.IsCompleted) {
          if (_coOp.HasError) {
            // On error the page index is -1 and the list is empty; the coroutine's own error is
            // marked handled so that only these args raise it.
            _pcArgs = new EntityQueryPageChangedEventArgs<T>(-1, new List<T>());
            _pcArgs.Error = _coOp.Error;
            _coOp.MarkErrorAsHandled();
          } else if (_coOp.Cancelled) {
            // A cancelled fetch gives index -1 and null Results.
            _pcArgs = new EntityQueryPageChangedEventArgs<T>(-1, null);
            _pcArgs.Cancelled = true;
          } else {
            // On success the last notification item of the coroutine must be the
            // PageChangedOperation that holds the fetched page; otherwise the cast throws.
            var pOp = (PageChangedOperation<T>) _coOp.NotificationItems.Last();
            _pcArgs = pOp.PcArgs;
          }
          _pcArgs.CompletedSynchronously = _coOp.CompletedSynchronously;
        }
        return _pcArgs;
      }
      set { _pcArgs = value; }
    }

  }
}
