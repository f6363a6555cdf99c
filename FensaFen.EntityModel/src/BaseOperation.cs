using System;
using System.ComponentModel;
using System.Security.Permissions;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Base class for all service client operations.
  /// </summary>
  public class BaseOperation : IHasAsyncEventArgs, INotifyPropertyChanged, INotifyCompleted {

    [Obsolete("For Faking only, not obsolete")]
    internal BaseOperation(Action<BaseOperation> callback, AsyncEventArgs args)
      : base() {

      // AsyncOpManager is not set here; it must be assigned before Cancel is called, because
      // OnCancel calls through it.
      _acEventArgs = args;
      CompletedAction = callback;
    }

    /// <summary>
    /// Base constructor that takes arguments similar to those of a .Net AsyncCompleteEvent.
    /// </summary>
    /// <remarks>This constructor is used by operations that do NOT provide results set transformation.</remarks>
    public BaseOperation(object userState, Action<BaseOperation> callback)
      : this(callback, new AsyncEventArgs(userState)) {
    }

    /// <summary>
    /// Protected constructor.
    /// </summary>
    protected BaseOperation(AsyncEventArgs acEventArgs) {
      // CompletedAction stays null here; the typed subclass stores its callback in its own
      // CompletedAction instead.
      _acEventArgs = acEventArgs;
    }

    /// <summary>
    /// Cancels this operation.
    /// </summary>
    public void Cancel() {
      CancelCore();
    }

    /// <summary>
    /// Core cancel.
    /// </summary>
    protected virtual void CancelCore() {
      // Once the operation has completed, Cancel does nothing.
      if (CanCancel) {
        CancelAction(this);
      }
    }

    /// <summary>
    /// The delegate can be replaced; by default, cancellation is requested from AsyncOpManager
    /// keyed by this operation's UserState.
    /// </summary>
    internal Action<BaseOperation> CancelAction = OnCancel;

    private static void OnCancel(BaseOperation op) {
      op.AsyncOpManager.CancelAsync(op.UserState);
    }

    /// <summary>
    /// Returns true if this operation can be safely cancelled.
    /// </summary>
    public bool CanCancel {
      get {
        if (IsCompleted) return false;

        return true;
      }
    }

    /// <summary>
    /// The error that occurred while running this operation, or null.
    /// </summary>
    public Exception Error {
      get { return AsyncArgs.Error; }
      // Writes to _acEventArgs, the same object AsyncArgs returns, so the getter and setter act on
      // one value.
      internal set { _acEventArgs.Error = value; }
    }

    /// <summary>
    /// True if an error occured while running this operation.
    /// </summary>
    public bool HasError {
      get { return Error != null; }
    }

    /// <summary>
    /// Marks the operation's error as handled.
    /// </summary>
    public void MarkErrorAsHandled() {
      AsyncArgs.MarkErrorAsHandled();
    }

    /// <summary>
    /// True if the error is has been marked as handled, preventing Breeze from raising an Exception. 
    /// </summary>
    public bool IsErrorHandled {
      get { return AsyncArgs.IsErrorHandled; }
      set { AsyncArgs.IsErrorHandled = value; }
    }

    /// <summary>
    /// True if the operation was cancelled.
    /// </summary>
    public bool Cancelled {
      get { return AsyncArgs.Cancelled; }
      protected internal set { AsyncArgs.Cancelled = value; }
    }

    /// <summary>
    /// Returns true if this operation is completed.
    /// </summary>
    public bool IsCompleted {
      get { return _acEventArgs.IsCompleted; }
    }


    /// <summary>
    /// Returns true if this operation has completed successfully.
    /// True only if IsCompleted && !HasError && !Cancelled.
    /// </summary>
    public bool CompletedSuccessfully {
      // A cancelled operation without an error still gives false, as does a completed one whose
      // error was marked handled.
      get { return IsCompleted && !HasError && !Cancelled; }
    }


    /// <summary>
    /// Returns true if this operation has completed synchronously.
    /// ( an InvokeAsync call may complete synchronously )
    /// </summary>
    public bool CompletedSynchronously {
      get { return AsyncArgs.CompletedSynchronously; }
    }


    /// <summary>
    /// The userState that was passed to this operation via an InvokeAsync call.
    /// </summary>
    public Object UserState {
      get { return _acEventArgs.UserState; }
    }

    void INotifyCompleted.WhenCompleted( Action<INotifyCompletedArgs> notifyCompletedAction ) {
      // After completion the action runs at once on the caller's thread; before it, the action is
      // stored, replacing any one stored earlier, so only the last action is run.
      if (IsCompleted) {
        notifyCompletedAction(AsyncArgs);
      } else {
        _notifyCompletedAction = notifyCompletedAction;
      }
    }


    // PropertyChanged support

    /// <summary>
    /// Event raised when a property on this object has been set.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged {
      add {
        PropertyChangedEventHandler handler = PropertyChangedHandler;
        PropertyChangedEventHandler initialHandler;
        // Lock-free add: the combine is retried until CompareExchange finds the handler unchanged,
        // so concurrent subscriptions are not lost.
        do {
          initialHandler = handler;
          var newHandler = (PropertyChangedEventHandler)Delegate.Combine(initialHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref PropertyChangedHandler, newHandler, initialHandler);
        } while (handler != initialHandler);
      }
      remove {
        PropertyChangedEventHandler handler = PropertyChangedHandler;
        PropertyChangedEventHandler initialHandler;
        // Same retry loop as add, so a concurrent add and remove cannot overwrite each other.
        do {
          initialHandler = handler;
          var newHandler = (PropertyChangedEventHandler)Delegate.Remove(initialHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref PropertyChangedHandler, newHandler, initialHandler);
        } while (handler != initialHandler);
      }
    } // PropertyChanged

    /// <summary>
    /// Completed event. Raised when the operation has been processed.  Errors may exist.
    /// </summary>
    public event EventHandler<AsyncEventArgs> Completed {
      add {
        // A subscriber added after completion is called at once instead of being stored, so late
        // subscribers still see the result.
        if (IsCompleted) {
          value(this, AsyncArgs);
        } else {
          _completedHandler += value;
        }
      }
      remove {
        _completedHandler -= value;
      }
    } // Completed

    #region Internals

    internal Action<BaseOperation> CompletedAction { get; set; }

    internal AsyncOpManager AsyncOpManager { get; set; }

    AsyncEventArgs IHasAsyncEventArgs.AsyncArgs {
      get { return AsyncArgs; }
    }

    void IHasAsyncEventArgs.OnCompleted() {
      BaseOnCompleted();
    }

    internal void BaseOnCompleted() {
      completePrivate(this);
    }

    internal AsyncEventArgs AsyncArgs {
      get { return _acEventArgs; }
    }

    #endregion

    #region Privates

    /// <summary>
    /// An empty property name tells INotifyPropertyChanged listeners that all properties may have
    /// changed.
    /// </summary>
    private static PropertyChangedEventArgs AllPropertiesChanged = new PropertyChangedEventArgs(string.Empty);
    
    // forces a property change event on all props.
    // used by derived types to force update of all props when operation has completed.
    protected void ForcePropertyChanged() {
      var propertyChangedHandler = PropertyChangedHandler;
      if (propertyChangedHandler != null) {
        propertyChangedHandler(this, AllPropertiesChanged);
      }
    }
    
    // AsyncEventArgs
    // Used to communicate async result back to client.  
    private AsyncEventArgs _acEventArgs;
    private event EventHandler<AsyncEventArgs> _completedHandler;
    // not thread safe so this should only be accessed through interlock access methods.
    [NonSerialized]
    private PropertyChangedEventHandler PropertyChangedHandler;

    /// <summary>
    /// Invoke any args (or operation) completion handlers
    /// and then clears them all to prevent re-calls.
    /// </summary>
    /// <param name="op">
    /// The operation being completed.
    /// </param>
    private void completePrivate(BaseOperation op) {
      // Order is CompletedAction, then Completed handlers, then the WhenCompleted action; handlers
      // and the action are cleared after running, but CompletedAction is not, so it runs again on
      // a second completion.
      if (CompletedAction != null) {
        CompletedAction(op); // typically the "callback()" from InvokeInternal
      }
      var handler = _completedHandler;
      if (handler != null) {
        handler(op, _acEventArgs);
        _completedHandler = null;
      }
      if (_notifyCompletedAction != null) {
        _notifyCompletedAction(_acEventArgs);
        _notifyCompletedAction = null;
      }
    }

    [NonSerialized]
    Action<INotifyCompletedArgs> _notifyCompletedAction = null;

    #endregion

  } // End class BaseOperation

  /// <summary>
  /// Base class for all service client operations.
  /// </summary>
  public abstract class BaseOperation<TEventArgs, TOp> : BaseOperation, IHasAsyncEventArgs
    where TEventArgs : AsyncEventArgs
    where TOp : BaseOperation<TEventArgs, TOp> {

    /// <summary>
    /// This sets the hiding typed CompletedAction, so the base CompletedAction stays null and
    /// BaseOnCompleted only runs base-level handlers.
    /// </summary>
    internal BaseOperation(Action<TOp> callback, TEventArgs args)
      : base(args) {

      CompletedAction = callback;
    }

    internal TEventArgs TypedEventArgs {
      get { return (TEventArgs)AsyncArgs; }
    }

    /// <summary>
    /// Completed event. Raised when the operation has been processed.  Errors may exist.
    /// </summary>
    public new event EventHandler<TEventArgs> Completed {
      add {
        if (IsCompleted) {
          // As with the base event, late subscribers are called at once with the typed arguments.
          value(this, TypedEventArgs);
        } else {
          _completed += value;
        }
      }
      remove {
        _completed -= value;
      }
    } 


    /// <summary>
    /// Invoked when the operation completes. NOT THE "Completed" event.
    /// </summary>
    /// <value></value>
    internal new Action<TOp> CompletedAction { get; set; }

    private event EventHandler<TEventArgs> _completed;

    /// <summary>
    /// The typed action and typed Completed handlers run before the base Completed handlers and the
    /// WhenCompleted action; the property change is raised last, once all results are set.
    /// </summary>
    internal void OnCompleted() {
      var action = CompletedAction;
      if (action != null) {
        action((TOp)this);
      }
      var handler = _completed;
      if (handler != null) {
        handler(this, TypedEventArgs);
        _completed = null;
      }
      BaseOnCompleted();
      // because many derived operations expose most or all of their 
      // results via properties, we simulate a property changed event
      // on all changed to cause the results to be requeried by
      // INotifyPropertyChanged listeners
      ForcePropertyChanged();
    }

    /// <summary>
    /// Re-implementing the interface sends IHasAsyncEventArgs.OnCompleted to the typed path, so
    /// typed handlers are not skipped.
    /// </summary>
    void IHasAsyncEventArgs.OnCompleted() {
      OnCompleted();
    }
  } // end class BaseOperation
}
