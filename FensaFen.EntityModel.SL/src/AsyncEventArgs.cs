/*
 * Carries the outcome of an asynchronous operation: error, cancellation, completion and whether it
 * finished synchronously. These flags sit in a nested AsyncWorkState object that the properties
 * read and write through. A missing user state is replaced by a new Guid, so every instance has a
 * non-null token. IsUnavailable is read and written under a lock because AsyncResult sets and
 * clears it around a run; the other flags take no lock. The generic subclass adds only
 * constructors.
 */
using System;

namespace FensaFen.EntityModel {

  public class AsyncEventArgs : EventArgs, INotifyCompletedArgs, IHasAsyncEventArgs {
    /// <summary>
    /// Forwards to the main constructor with no error and not cancelled.
    /// </summary>
    public AsyncEventArgs(object userState) : this(null, false, userState) { }

    public AsyncEventArgs(Exception error = null, bool cancelled = false, object userState = null)
      : base() {
      _workState = new AsyncWorkState(error, cancelled);
      UserState = userState ?? Guid.NewGuid();
    }

    internal AsyncEventArgs(AsyncWorkState state, object userState)
      : base() {
      // Copies the given state's five fields into a fresh AsyncWorkState rather than sharing it,
      // so later changes to one instance do not show in the other.
      _workState = new AsyncWorkState(state);
      UserState = userState ?? Guid.NewGuid();
    }

    AsyncEventArgs IHasAsyncEventArgs.AsyncArgs {
      get { return this; }
    }

    /// <summary>
    /// Always throws; this class hands itself out as AsyncArgs but completion is handled by the
    /// other IHasAsyncEventArgs implementers.
    /// </summary>
    void IHasAsyncEventArgs.OnCompleted() {
      throw new NotSupportedException("OnCompleted should not be getting called directly on asyncEventArgs");
    }

    private Boolean _isUnavailable;
    private object _lock = new object();
    public Boolean IsUnavailable {
      get {
        lock (_lock)
          return _isUnavailable;
      }
      set {
        lock (_lock)
          _isUnavailable = value;
      }
    }

    #region Public Properties

    /// <summary>
    /// Every constructor replaces this initial value before the constructor returns.
    /// </summary>
    private AsyncWorkState _workState = new AsyncWorkState();

    public object UserState {
      get;
      set;
    }

    public Boolean Cancelled {
      get { return WorkState.Cancelled; }
      protected internal set { WorkState.Cancelled = value; }
    }
    public Boolean IsCompleted {
      get { return WorkState.IsCompleted; }
      internal set { WorkState.IsCompleted = value; }
    }

    public Boolean CompletedSuccessfully {
      // True only when completed, with no error and not cancelled; an error marked as handled
      // still makes this false, because HasError only checks Error for null.
      get { return IsCompleted && !HasError && !Cancelled; }
    }

    public Boolean CompletedSynchronously {
      get { return WorkState.CompletedSynchronously; }
      internal set { WorkState.CompletedSynchronously = value; }
    }

    public Boolean HasError {
      get { return (Error != null); }
    }

    public Exception Error {
      get { return WorkState.Error; }
      protected internal set { WorkState.Error = value; }
    }

    /// <summary>
    /// AsyncProcessor rethrows an error after completion unless this is true, and
    /// AsyncSerialTask_async sets it once its handler has run, so the same error is not processed
    /// twice.
    /// </summary>
    public Boolean IsErrorHandled {
      get { return WorkState.IsErrorHandled; }
      set { WorkState.IsErrorHandled = value; }
    }
    public void MarkErrorAsHandled() {
      WorkState.IsErrorHandled = true;
    }

    protected internal AsyncWorkState WorkState {
      get { return _workState; }
    }

    #endregion

    /// <summary>
    /// Plain mutable holder with public fields; the constructor at 211 takes a new error and
    /// cancelled flag but keeps the completion, synchronous and handled flags of the given state.
    /// </summary>
    protected internal class AsyncWorkState {
      public AsyncWorkState() {
      }
      public AsyncWorkState(AsyncWorkState workState)
        : this(workState.Error, workState.Cancelled, workState.IsCompleted, workState.CompletedSynchronously, workState.IsErrorHandled) {
      }
      public AsyncWorkState(AsyncWorkState workState, Exception error, Boolean cancelled)
        : this(error, cancelled, workState.IsCompleted, workState.CompletedSynchronously, workState.IsErrorHandled) {
      }
      public AsyncWorkState(Exception error, Boolean cancelled = false, Boolean completed = false, Boolean completedSync = false, Boolean isErrorHandled = false) {
        Error = error;
        Cancelled = cancelled;
        IsCompleted = completed;
        CompletedSynchronously = completedSync;
        IsErrorHandled = isErrorHandled;
      }

      public Exception Error;
      public Boolean Cancelled;
      public Boolean IsCompleted;
      public Boolean CompletedSynchronously;
      public Boolean IsErrorHandled;

      public void MarkErrorAsHandled() {
        IsErrorHandled = true;
      }

    }

  }

  public class AsyncEventArgs<T> : AsyncEventArgs {
    public AsyncEventArgs(object userState) : base(userState) { }
    internal AsyncEventArgs(AsyncWorkState state, object userState) : base(state, userState) { }
    public AsyncEventArgs(Exception error, Boolean cancelled, object userState) : base(error, cancelled, userState) { }
  }

}
