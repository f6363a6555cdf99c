/*
 * Implements IAsyncResult over an IHasAsyncEventArgs, reading completion, cancellation and errors
 * from its AsyncEventArgs. InitializeAsync must run before an asynchronous start to create the
 * wait handle. Signal sets that handle and invokes the callback; End waits on it, closes it and
 * rethrows the stored error.
 */
using System;
using System.Threading;

namespace FensaFen.EntityModel {
  
  public class AsyncResult : IAsyncResult {
    internal AsyncResult(AsyncCallback callback, IHasAsyncEventArgs args, object state) {
      Callback = callback;
      AsyncState = state;
      Args = args;
    }

    public object AsyncState {
      get;
      private set;
    }

    public WaitHandle AsyncWaitHandle {
      get { return _event; }
    }

    public Boolean CompletedSynchronously {
      get { return AsyncArgs.CompletedSynchronously; }
    }

    public Boolean IsCompleted {
      get { return AsyncArgs.IsCompleted; }
    }

    public Boolean Cancelled {
      get { return AsyncArgs.Cancelled; }
    }

    internal void InitializeAsync() {
      AsyncArgs.IsUnavailable = true;
      _event = new ManualResetEvent(false);
    }

    internal virtual void Signal() {
      if (_event != null)
        _event.Set();
      // IsUnavailable is cleared before the callback runs, so the callback sees the args as
      // available.
      AsyncArgs.IsUnavailable = false;
      if (Callback != null) Callback(this);
    }

    internal IHasAsyncEventArgs End() {
      // End may be called only once per instance.
      if (_endCalled) throw new InvalidOperationException("End already called on this IAsyncResult.");
      _endCalled = true;
      AsyncArgs.IsUnavailable = false;
      // A result that is already completed or cancelled returns without waiting.
      if (!IsCompleted && !Cancelled)
        AsyncWaitHandle.WaitOne();
      if (AsyncWaitHandle != null)
        AsyncWaitHandle.Close();
      if (Exception != null) throw Exception;
      return Args;
    }

    protected AsyncCallback Callback {
      get;
      private set;
    }


    internal IHasAsyncEventArgs Args { get; set; }

    internal AsyncEventArgs AsyncArgs {
      get { return Args.AsyncArgs; }
    }

    protected Exception Exception {
      get {
        return AsyncArgs.Error;
      }
    }

    private ManualResetEvent _event;
    private Boolean _endCalled;
  }
}
