/*
 * Runs an operation in three stages. An optional PreAction runs on the calling thread, AsyncAction
 * runs on a pool or dedicated thread, and PostAction is posted back through the AsyncOperation's
 * synchronization context. Signal then marks completion, releases the AsyncResult's wait handle
 * and callback, unregisters the user state and calls the user callback. Cancellation is detected
 * before and after AsyncAction by asking AsyncOpManager whether the user state is still
 * registered.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace FensaFen.EntityModel {
  internal class AsyncProcessor<TArgs> where TArgs : IHasAsyncEventArgs {
    internal Action<TArgs> UserCallback {get; private set;}
    public Func<TArgs,TArgs> PreAction;
    public Func<TArgs,TArgs> AsyncAction;
    public Func<TArgs,TArgs> PostAction;

    AsyncOperation _asyncOp;
    AsyncOpManager _asyncOpManager;

    public AsyncProcessor(TArgs input, AsyncOpManager asyncOpManager) {
      // The cast throws InvalidCastException unless the input is a BaseOperation at runtime.
      var op = (BaseOperation)(object)input;

      // The assumption here is that the Async call op was constructed with the userState.
      op.AsyncOpManager = asyncOpManager;

      Action<TArgs> action = (args) => {
        input.OnCompleted();
        // An error is rethrown from the completion callback unless a handler called
        // MarkErrorAsHandled.
        if (input.AsyncArgs.HasError && !input.AsyncArgs.IsErrorHandled) {
          throw input.AsyncArgs.Error;
        };
      };

      Initialize(input, action, null, op.UserState, asyncOpManager);
    }

    public AsyncProcessor(TArgs input, AsyncCallback asyncCallback, object userState, AsyncOpManager asyncOpManager) {
      Initialize(input, null, asyncCallback, userState, asyncOpManager);
    }

    void Initialize(TArgs input, Action<TArgs> userCallback, AsyncCallback asyncCallback, object userState, AsyncOpManager asyncOpManager) {
      this.UserCallback = userCallback;
      // A null state is replaced by a new Guid so it can serve as the unique key in CreateAsyncOp.
      if (userState == null) {
        userState = Guid.NewGuid();
      }

      AsyncResult = new AsyncResult(asyncCallback, input, userState);
      _asyncOpManager = asyncOpManager;
      UseThreadPool = true;
    }

    public TArgs Args {
      get {
        return (TArgs)AsyncResult.Args;
      }
      private set {
        AsyncResult.Args = value;
      }
    }

    public AsyncEventArgs AsyncArgs {
      get {
        return Args.AsyncArgs;
      }
    }

    public bool UseThreadPool {
      get;
      set;
    }

    public AsyncResult AsyncResult { get; private set; }

    public void Execute() {
      if (PreAction != null) {
        Args = PreAction.Invoke(Args);
        // When PreAction reports synchronous completion, the async stage is skipped. PostAction
        // runs on the caller's thread and Signal follows. No AsyncOperation exists on this path,
        // so Signal skips RemoveAsyncOp.
        if (AsyncArgs.CompletedSynchronously) {
          if (PostAction != null) {
            Args = PostAction.Invoke(Args);
          }
          Signal();
          return;
        } else if (PreActionCancelled()) {
          return;
        }
      }

      // Registration happens before the work is queued, so the worker's cancellation check finds
      // the entry. CreateAsyncOp throws here if the state is already in use.
      InitializeAsync();

      WaitCallback invokeAsync = o => {
        if (CheckPreActionHasError()) return;
        if (CheckAsyncOpCancelled()) return;

        // Callback is the inner workings for the async core operation
        var asyncArgs = (TArgs)o;

        try {
          Args = AsyncAction(asyncArgs);
        } catch (Exception ex) {
          AsyncArgs.Error = ex;
        }

        if (CheckAsyncOpCancelled()) return;

        // We always want to signal completion to allow the Waited operation to continue after the post operation has completed.
        SendOrPostCallback postCallBack = x => {
          var args1 = (TArgs)x;

          try {
            if (PostAction != null) {
              Args = PostAction(args1);
            }
          } catch (Exception ex) {
            AsyncArgs.Error = ex;
          } finally {
            Signal();
          }
        };

        // Hands the post stage to the AsyncOperation's context, so PostAction and Signal run there
        // rather than on the worker thread.
        _asyncOp.PostOperationCompleted(postCallBack, Args);

      };

      if (UseThreadPool) {
        ThreadPool.QueueUserWorkItem(invokeAsync, Args);
      } else {
        Thread thread = new Thread(new ParameterizedThreadStart(invokeAsync));
        thread.Start(Args);
      }
    }

    void InitializeAsync() {
      AsyncResult.InitializeAsync();
      _asyncOp = _asyncOpManager.CreateAsyncOp(AsyncResult.AsyncState);

    }

    private bool PreActionCancelled() {
      if (AsyncArgs.Cancelled) {
        Signal();
        return true;
      }
      return false;
    }

    private bool CheckPreActionHasError() {
      if (AsyncArgs.HasError) {
        _asyncOp.PostOperationCompleted(d => Signal(), null);
        return true;
      }
      return false;
    }

    private bool CheckAsyncOpCancelled() {
      if (_asyncOpManager.IsAsyncOpCancelled(AsyncResult.AsyncState)) {
        // Setting Cancelled and signalling also go through the context, keeping completion on the
        // same thread as a normal finish.
        _asyncOp.PostOperationCompleted(d => {
          AsyncArgs.Cancelled = true;
          Signal();
        }, null);
        return true;
      }
      return false;
    }

    void Signal() {
      var asyncArgs = AsyncArgs;
      asyncArgs.IsCompleted = true;

      // AsyncResults.Signal provides the event callback
      AsyncResult.Signal();

      if (_asyncOp != null) _asyncOpManager.RemoveAsyncOp(AsyncResult.AsyncState);
      if (UserCallback != null) {
        var callback = UserCallback;
        // The callback is cleared before it is invoked, so a later Signal cannot run it a second
        // time.
        UserCallback = null;
        callback(Args);
      }

    }
  }
}
