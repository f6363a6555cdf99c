using System;

namespace FensaFen.EntityModel {

  public class AsyncEventArgs : EventArgs, INotifyCompletedArgs, IHasAsyncEventArgs {

    /// <summary>Constructs an event argument object with a user state.</summary>
    /// <param name="userState">User-defined data.</param>
    public AsyncEventArgs(Object userState)
        : this(null, false, userState) {
    }

    /// <summary>Constructs an event argument object with a user state.</summary>
    /// <param name="error">An Exception to associate with the event or null.</param>
    /// <param name="cancelled">Whether the async operation was cancelled.</param>
    /// <param name="userState">User-defined data.</param>
    public AsyncEventArgs(Exception error = null, bool cancelled = false, Object userState = null) {
      // Every state flag starts false except the given error and cancelled values.
      _workState = new AsyncWorkState(error, cancelled, false, false, false);
      // A null user state is replaced with a fresh Guid, so UserState is never null after
      // construction and can key the async operation map.
      this.UserState = userState ?? Guid.NewGuid();
    }

    internal AsyncEventArgs(AsyncWorkState state, object userState) {
      // Copies the given state rather than sharing it, so later changes to these args do not reach
      // the source object.
      _workState = new AsyncWorkState(state);
      this.UserState = userState ?? Guid.NewGuid();
    }

    AsyncEventArgs IHasAsyncEventArgs.AsyncArgs {
      get {return this;}
    }

    void IHasAsyncEventArgs.OnCompleted() {
      // These args are their own AsyncArgs but carry no completion logic; operations that wrap
      // them supply OnCompleted.
      throw new NotSupportedException("OnCompleted should not be getting called directly on asyncEventArgs");
    }

    /// <summary>User-defined data.</summary>
    public Object UserState { get; set; }

    // Read only by clients;
    public bool Cancelled {
      get { return WorkState.Cancelled; }
      protected internal set { WorkState.Cancelled = value; }
    }

    /// <summary>
    /// true when the async operation is completed.
    /// </summary>
    public bool IsCompleted {
      get { return WorkState.IsCompleted; }
      internal set { WorkState.IsCompleted = value; }
    }

    /// <summary>
    /// true when the async operation is completed without error and without being cancelled.
    /// </summary>
    public bool CompletedSuccessfully {
      // Needs all three checks: a completed run that was cancelled or errored is not successful.
      get { return IsCompleted && !HasError && !Cancelled; }
    }

    public bool CompletedSynchronously {
      get {
        return WorkState.CompletedSynchronously;
      }
      internal set {
        WorkState.CompletedSynchronously = value;
      }
    }


    /// <summary>Whether there is an error.</summary>
    /// <remarks>If an EventHandler attempts to reference this member when
    /// no Exception is thrown, this member will be <c>false</c>.</remarks>
    public bool HasError {
      get { return Error != null; }
    }

    /// <summary>An Exception if there is a communication error.</summary>
    /// <remarks>If an EventHandler attempts to reference this member when
    /// no Exception, is thrown, this member will be null.</remarks>
    public Exception Error {
      get {return WorkState.Error;}
      protected internal set {WorkState.Error = value; }
    }

    /// <summary>
    /// When left false, AsyncProcessor's completion callback rethrows Error after OnCompleted.
    /// </summary>
    public bool IsErrorHandled {
      get { return WorkState.IsErrorHandled; }
      set { WorkState.IsErrorHandled = value; }
    }

    /// <summary>
    /// Mark exception as handle.
    /// Prevents exception from being rethrown
    /// </summary>
    public void MarkErrorAsHandled() {
      WorkState.IsErrorHandled = true;
    }

    protected internal class AsyncWorkState {
      public Exception Error;
      public bool Cancelled;
      public bool IsCompleted;
      public bool CompletedSynchronously;
      public bool IsErrorHandled;

      public AsyncWorkState() {
      }

      /// <summary>
      /// Field-by-field copy, so the two instances can change independently.
      /// </summary>
      public AsyncWorkState(AsyncWorkState workState) {
        Error = workState.Error;
        Cancelled = workState.Cancelled;
        IsCompleted = workState.IsCompleted;
        CompletedSynchronously = workState.CompletedSynchronously;
        IsErrorHandled = workState.IsErrorHandled;
      }

      /// <summary>
      /// Takes error and cancellation from the arguments but keeps completion and handling flags
      /// from the source.
      /// </summary>
      public AsyncWorkState(AsyncWorkState workState, Exception error, bool cancelled) {
        Error = error;
        Cancelled = cancelled;
        IsCompleted = workState.IsCompleted;
        CompletedSynchronously = workState.CompletedSynchronously;
        IsErrorHandled = workState.IsErrorHandled;
      }
      
      public AsyncWorkState(Exception error, bool cancelled = false, bool completed = false, 
        bool completedSync = false, bool isErrorHandled = false) {
        Error = error;
        Cancelled = cancelled;
        IsCompleted = completed;
        CompletedSynchronously = completedSync;
        IsErrorHandled = isErrorHandled;
      }

      public void MarkErrorAsHandled() {
        IsErrorHandled = true;
      }
    }

    protected internal AsyncWorkState WorkState {
      get {return _workState; }
    }
    private object _lock = new object();
    private AsyncWorkState _workState = new AsyncWorkState();

    bool _isUnavailable;
    /// <summary>
    /// Guarded by a lock because AsyncResult sets this from the calling thread and from the
    /// completing thread.
    /// </summary>
    public bool IsUnavailable {
      get {
        lock (_lock) {
          return _isUnavailable;
        }
      }
      set {
        lock (_lock) {
          _isUnavailable = value;
        }
      }
    }
  }

  public class AsyncEventArgs<T> : AsyncEventArgs {
    /// <summary>Constructs an event argument object with a user state.</summary>
    /// <param name="userState">User-defined data.</param>
    public AsyncEventArgs(Object userState)
      : base(userState) {
    }

    internal AsyncEventArgs(AsyncWorkState state, object userState)
      : base(state, userState) { }

    /// <summary>Constructs an event argument object with an error, a cancellation flag and a user state.</summary>
    /// <param name="error">An Exception to associate with the event or null.</param>
    /// <param name="cancelled">Whether the async operation was cancelled.</param>
    /// <param name="userState">User-defined data.</param>
    public AsyncEventArgs(Exception error, bool cancelled, Object userState)
      : base(error, cancelled, userState) {
    }

  }
}
