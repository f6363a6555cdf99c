/*
 * Chain link whose action is asynchronous: it gets the previous result and a continuation
 * delegate. The chain resumes only when the action calls that delegate with a result carrying
 * AsyncEventArgs. Before passing the result on, any unhandled error in those args goes through the
 * task's exception handling, which can rethrow, stop the chain or let it continue.
 */
using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Represents a single function and its no callback action
  /// in an AsyncSerialTask&lt;T0,T1&gt; chain.
  /// This class does not get used directly, the corresponding
  /// property comes from the inherited AsyncSerialTask&lt;T0,T1&gt; class.
  /// </summary>
  public class AsyncSerialTask_async<T0, T1> : AsyncSerialTask<T0, T1> where T1 : IHasAsyncEventArgs {

    #region Constructor 
    internal AsyncSerialTask_async(Action<T0, Action<T1>> asyncAction) {
      AsyncAction = asyncAction;
    }
    #endregion

    #region Protected members
    protected Action<T0, Action<T1>> AsyncAction {
      get;
      private set;
    }
    #endregion

    #region Abstract member implementations
    internal override void ExecuteLocalCore(object args) {
      var specificArgs = (T0)args;
      // The continuation is chosen now; with no next task it only checks for an error.
      AsyncAction(specificArgs, GetNextAction<T1>());
    }
    #endregion

    #region Public/Protected methods overrides - Clone

    internal override AsyncSerialTask Clone() {
      // The clone shares the same delegate; its root and position are set by AddTask.
      AsyncSerialTask<T0, T1> task = new AsyncSerialTask_async<T0, T1>(AsyncAction);
      return task;
    }

    #endregion

    #region private methods
    private Action<T2> GetNextAction<T2>() where T2 : IHasAsyncEventArgs {
      var noMoreActions = new Action<T2>((args) => {
        HandleAsyncError(args.AsyncArgs);
      });

      var nextActionValidForTask = new Action<T2>((args) => {
        // Continues only when there is no unhandled error, or a handler marked it handled with
        // Continue set; an unhandled one is rethrown inside HandleException.
        if (HandleAsyncError(args.AsyncArgs)) {
          NextAsyncTask.ExecuteLocal(args);
        }
      });

      return (NextAsyncTask == null) ? noMoreActions : nextActionValidForTask;
    }

    private Boolean HandleAsyncError(AsyncEventArgs args) {
      if (args != null && args.HasError && !args.IsErrorHandled) {
        var result = HandleException(args.Error);
        // Marked after the handler returns, so later IsErrorHandled checks skip this error.
        args.MarkErrorAsHandled();
        return result;
      } else {
        return true;
      }
    }

    #endregion

  }
}
