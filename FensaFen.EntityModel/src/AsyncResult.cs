/*
 * Implements IAsyncResult by reading status flags from the wrapped args' AsyncEventArgs. The wait
 * handle is created only in InitializeAsync, so a synchronous completion leaves AsyncWaitHandle
 * null. End may be called once: it blocks until Signal if needed, closes the handle and rethrows
 * any stored error.
 */
using System;
using System.Threading;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Implementation of the IAsyncResult interface used for
  /// executing queries asynchronously.
  /// </summary>
  public class AsyncResult : IAsyncResult {
    private ManualResetEvent _event;
    private bool _endCalled;

    internal AsyncResult(AsyncCallback callback, IHasAsyncEventArgs args, Object state) {
      Callback = callback;
      AsyncState = state;
      Args = args;
    }

    internal void InitializeAsync() {
      // IsUnavailable stays true while the async stage runs, and Signal or End clears it.
      AsyncArgs.IsUnavailable = true;
      _event = new ManualResetEvent(false);
    }

    public Object AsyncState { get; private set; }

    public WaitHandle AsyncWaitHandle {
      get {return _event; }
    }

    public bool CompletedSynchronously {
      get {return AsyncArgs.CompletedSynchronously; }
    }

    public bool IsCompleted {
      get {return AsyncArgs.IsCompleted; }
    }

    public bool Cancelled {
      get {return AsyncArgs.Cancelled; }
    }

    internal virtual void Signal() {

      // The null check covers the synchronous path, where InitializeAsync never ran.
      if (_event != null) _event.Set();
      AsyncArgs.IsUnavailable = false;
      if (Callback != null) {
        Callback(this);
      }
    }
   
    internal IHasAsyncEventArgs End() {
      if (_endCalled) {
        throw new InvalidOperationException("End already called on this IAsyncResult.");
      }
      _endCalled = true;
      AsyncArgs.IsUnavailable = false;

      // A completed or cancelled operation needs no wait.
      if (!IsCompleted && !Cancelled) {
        AsyncWaitHandle.WaitOne();
      }

      if (AsyncWaitHandle != null) {
        AsyncWaitHandle.Close();
      }
      
      if (Exception != null) {
        // The stored error is rethrown here without consulting IsErrorHandled.
        throw Exception;
      }

      return Args;

    }

    protected AsyncCallback Callback { get; private set; }

    internal IHasAsyncEventArgs Args { get; set; }

    internal AsyncEventArgs AsyncArgs { get { return Args.AsyncArgs; } }

    protected Exception Exception { get { return AsyncArgs.Error; } }
  }
}
