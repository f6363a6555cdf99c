/*
 * Runs an operation in three stages: an optional PreAction on the calling thread, an AsyncAction
 * on a new thread or the thread pool, and a PostAction posted back through an AsyncOperation to
 * the context captured when it was created. Args live inside an AsyncResult, which also carries
 * the wait handle and callback. The delegate fields must be set before Execute. Signal ends every
 * path: it marks completion, releases waiters, unregisters the token and calls the user callback
 * at most once. Cancellation is checked through AsyncOpManager before and after the background
 * work.
 */
using System;
using System.ComponentModel;

namespace FensaFen.EntityModel {
  internal class AsyncProcessor<TArgs> where TArgs : IHasAsyncEventArgs {
    /// <summary>
    /// The input must be a BaseOperation, or the cast throws; the completion callback calls
    /// OnCompleted and then rethrows any error not marked handled, on the thread that runs Signal.
    /// </summary>
    public AsyncProcessor(TArgs input, AsyncOpManager asyncOpManager) {
      var operation = (BaseOperation)(object)input;
      operation.AsyncOpManager = asyncOpManager;
      Action<TArgs> continueWithCompleted = (args) => {
        input.OnCompleted();
        if (input.AsyncArgs.HasError && !input.AsyncArgs.IsErrorHandled) {
          throw input.AsyncArgs.Error;
        }
      };
      Initialize(input, continueWithCompleted, null, operation.UserState, asyncOpManager);
    }

    /// <summary>
    /// No user callback is set here; completion is reported only through the AsyncCallback held by
    /// AsyncResult.
    /// </summary>
    public AsyncProcessor(TArgs input, AsyncCallback asyncCallback, object userState, AsyncOpManager asyncOpManager) {
      Initialize(input, null, asyncCallback, userState, asyncOpManager);
    }

    private void Initialize(TArgs input, Action<TArgs> userCallback, AsyncCallback asyncCallback, object userState, AsyncOpManager asyncOpManager) {
      UserCallback = userCallback;
      // A null state becomes a new Guid, so the op manager always gets a distinct, non-null key.
      if (userState == null) userState = Guid.NewGuid();
      AsyncResult = new AsyncResult(asyncCallback, input, userState);
      _asyncOpManager = asyncOpManager;
      this.UseThreadPool = false;
    }

    public TArgs Args {
      get { return (TArgs)(object)AsyncResult.Args; }
      private set { AsyncResult.Args = value; }
    }

    public AsyncEventArgs AsyncArgs {
      get { return Args.AsyncArgs; }
    }

    internal Action<TArgs> UserCallback {
      get;
      private set;
    }

    public Boolean UseThreadPool {
      get;
      set;
    }

    public AsyncResult AsyncResult {
      get;
      private set;
    }

    public void Execute() {
      if (PreAction != null) {
        Args = PreAction(Args);
        // If PreAction marks the args completed synchronously, PostAction runs at once on the
        // calling thread and no thread is started or token registered.
        if (AsyncArgs.CompletedSynchronously) {
          if (PostAction != null) {
            Args = PostAction(Args);
          }
          Signal();
          return;
        } else if (PreActionCancelled()) {
          return;
        }
      }
      // Registration has to precede the worker, since its checks and PostOperationCompleted use
      // _asyncOp.
      InitializeAsync();
      var bw = new System.Threading.WaitCallback((o) => {
        // NOTE: Everything in here should NOT reference the Silverlight UI layer
        if (CheckPreActionHasError()) return;
        if (CheckAsyncOpCancelled()) return;
        var args = (TArgs)o;
        try {
          // An exception from AsyncAction is stored as the args' Error rather than thrown, and
          // PostAction still runs afterwards.
          Args = AsyncAction(args);
        } catch (Exception e) {
          AsyncArgs.Error = e;
        }
        // Checked again because the token may have been removed while AsyncAction ran; PostAction
        // is then skipped and the run ends as cancelled.
        if (CheckAsyncOpCancelled()) return;
        System.Threading.SendOrPostCallback postAction = (x) => {
          var args2 = (TArgs)x;
          try {
            if (PostAction != null) {
              Args = PostAction(args2);
            }
          } catch (Exception e) {
            AsyncArgs.Error = e;
          } finally {
            // Runs even when PostAction throws, so waiters are always released.
            Signal();
          }
        };
        _asyncOp.PostOperationCompleted(postAction, Args);
      });

      if (UseThreadPool) {
        System.Threading.ThreadPool.QueueUserWorkItem(bw, Args);
      } else {
        var t = new System.Threading.Thread(bw.Invoke);
        t.Start(Args);
      }
    }

    private void InitializeAsync() {
      AsyncResult.InitializeAsync();
      _asyncOp = _asyncOpManager.CreateAsyncOp(AsyncResult.AsyncState);
    }

    private Boolean PreActionCancelled() {
      if (AsyncArgs.Cancelled) {
        Signal();
        return true;
      } else {
        return false;
      }
    }

    private Boolean CheckPreActionHasError() {
      if (AsyncArgs.HasError) {
        _asyncOp.PostOperationCompleted((x) => {
          Signal();
        }, null);
        return true;
      } else {
        return false;
      }
    }

    private Boolean CheckAsyncOpCancelled() {
      if (_asyncOpManager.IsAsyncOpCancelled(AsyncResult.AsyncState)) {
        _asyncOp.PostOperationCompleted((x) => {
          AsyncArgs.Cancelled = true;
          Signal();
        }, null);
        return true;
      } else {
        return false;
      }
    }

    private void Signal() {
      var aea = AsyncArgs;
      aea.IsCompleted = true;
      AsyncResult.Signal();
      // _asyncOp is null on the synchronous paths, where no token was registered.
      if (_asyncOp != null)
        _asyncOpManager.RemoveAsyncOp(AsyncResult.AsyncState);
      if (UserCallback != null) {
        // The callback is cleared before it is invoked, so a reentrant Signal cannot run it twice.
        var callbackCopy = UserCallback;
        UserCallback = null;
        callbackCopy(Args);
      }
    }

    public Func<TArgs, TArgs> PreAction;
    public Func<TArgs, TArgs> AsyncAction;
    public Func<TArgs, TArgs> PostAction;

    private AsyncOperation _asyncOp;
    private AsyncOpManager _asyncOpManager;
  }
}
