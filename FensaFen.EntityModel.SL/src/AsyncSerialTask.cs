using System;

namespace FensaFen.EntityModel {
  [Obsolete("Use Coroutine.Start instead.  This class will be removed after 3/1/2011")]
  /// <summary>
  /// Represents a single function and its associated action
  /// in an <see cref="AsyncSerialTask&lt;T0,T1&gt;"/> chain.
  /// Do not use this class directly.  
  /// Use AsyncSerialTask.Create followed by a sequence of AddAction, AddFunc,
  /// or AddAsyncAction to create an AsyncSerialTask
  /// chain.
  /// </summary>
  public abstract class AsyncSerialTask<T0, T1> : AsyncSerialTask {

    /// <summary>
    /// Runs the chain up to and including this task, with null input and no completion callback.
    /// </summary>
    public void Execute() {
      Execute(null, null);
    }

    public void Execute(object input) {
      Execute(input, null);
    }

    /// <summary>
    /// Each call clones the chain, so one built chain can be executed several times independently.
    /// </summary>
    public void Execute(object input, Action<AsyncSerialTaskCompletedArgs<T1>> completedAction) {
      var executor = new ExecutionManager(this, input, completedAction);
      executor.Execute();
    }

    /// <summary>
    /// Adds an asynchronous function to be executed after this task.
    /// The action receives the result of this task and a callback
    /// that it must invoke with its own result to continue the chain.
    /// </summary>
    public AsyncSerialTask<T1, T2> AddAsyncAction<T2>(Action<T1, Action<T2>> nextAction) where T2 : IHasAsyncEventArgs {
      var it = new AsyncSerialTask_async<T1, T2>(nextAction);
      AddTaskIfValid(it);
      return it;
    }

    public AsyncSerialTask<T1, T1> AddAction(Action<T1> nextAction) {
      var it = new AsyncSerialTask_sync<T1, T1>(nextAction);
      AddTaskIfValid(it);
      return it;
    }

    public AsyncSerialTask<T1, T2> AddFunc<T2>(Func<T1, T2> nextFunc) {
      var it = new AsyncSerialTask_sync<T1, T2>(nextFunc);
      AddTaskIfValid(it);
      return it;
    }

    private void AddTaskIfValid(AsyncSerialTask task) {
      if (NextAsyncTask != null) throw new InvalidOperationException("This task already has a next task.");
      Root.AddTask(task);
    }

    /// <summary>
    /// Sets the handler on the shared root, so it applies to every task in the chain.
    /// </summary>
    public AsyncSerialTask<T0, T1> AddExceptionHandler(Action<AsyncSerialTaskExceptionArgs> action) {
      ExceptionHandler = action;
      return this;
    }

    internal class ExecutionManager {
      public ExecutionManager(AsyncSerialTask<T0, T1> finalTask, object executionInput, Action<AsyncSerialTaskCompletedArgs<T1>> completedAction) {
        this.FinalTask = finalTask;
        this.ExecutionInput = executionInput;
        this.CompletedAction = completedAction;
        // The copy stops at finalTask, so tasks added after it are not run by this execution.
        Root = new AsyncSerialRoot(finalTask.Root, finalTask);
        // The terminator is appended last so the completed action receives the final task's
        // result.
        if (completedAction != null) {
          Action<T1> terminatorAction = (args) => {
            CompletedAction(new AsyncSerialTaskCompletedArgs<T1>(finalTask, executionInput, args));
          };
          var terminatorTask = new AsyncSerialTask_sync<T1, T1>(terminatorAction);
          Root.AddTask(terminatorTask);
        }
      }

      public object ExecutionInput {
        get;
        private set;
      }
      public void Execute() {
        Root.RootTask.ExecuteLocal(ExecutionInput);
      }
      private AsyncSerialRoot Root { get; set; }
      private AsyncSerialTask<T0, T1> FinalTask { get; set; }
      private Action<AsyncSerialTaskCompletedArgs<T1>> CompletedAction { get; set; }
    }

  }
}
