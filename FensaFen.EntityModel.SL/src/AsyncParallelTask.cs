using System;
using System.Linq;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Provides the implementation of a parallel asynchronous task.
  /// </summary>
  [Obsolete("Use Coroutine.Start instead.  This class will be removed after 3/1/2011")]
  public abstract class AsyncParallelTask {
    /// <summary>
    /// Per-instance handler; when it is null, the getter falls back to the static
    /// DefaultExceptionHandler.
    /// </summary>
    private Action<AsyncParallelTaskExceptionArgs> _exceptionHandler;

    /// <summary>
    /// Creates an <see cref="AsyncParallelTask{T}"/>.
    /// </summary>
    public static AsyncParallelTask<object> Create() {
      return AsyncParallelTask.Create<object>(null);
    }

    /// <summary>
    /// Creates a named <see cref="AsyncParallelTask{T}"/>.
    /// </summary>
    public static AsyncParallelTask<object> Create(string name) {
      return AsyncParallelTask.Create<object>(name);
    }

    /// <summary>
    /// Creates a typed <see cref="AsyncParallelTask{T}"/>
    /// </summary>
    public static AsyncParallelTask<T> Create<T>() {
      return AsyncParallelTask.Create<T>(null);
    }

    /// <summary>
    /// Creates a named, typed <see cref="AsyncParallelTask{T}"/>
    /// </summary>
    public static AsyncParallelTask<T> Create<T>(string name) {
      return new AsyncParallelTask<T>(name);
    }

    /// <summary>
    /// Avaliable to set a default exception handler for all AsyncParallelTask instances.  This handler will only
    /// be used when no exception handler has been specified for a specific instance.
    /// </summary>
    public static Action<AsyncParallelTaskExceptionArgs> DefaultExceptionHandler { get; set; }

    /// <summary>
    /// The name of the task.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// A place to store an optional tag.
    /// </summary>
    public object Tag { get; set; }

    /// <summary>
    /// Provides overriding exception handling for a specific instance of the task.
    /// </summary>
    public Action<AsyncParallelTaskExceptionArgs> ExceptionHandler {
      // The returned value is the effective handler: the instance handler first, then the default,
      // otherwise null.
      get {
        if (_exceptionHandler != null)
          return _exceptionHandler;
        if (DefaultExceptionHandler != null)
          return DefaultExceptionHandler;
        return null;
      } 
      set {
        _exceptionHandler = value;
      }
    }
  }

  /// <summary>
  /// Provides a wrapped, untyped asynchronous operation.
  /// </summary>
  public class AsyncParallelTask<T> : AsyncParallelTask {

    /// <summary>
    /// Constructor.
    /// </summary>
    public AsyncParallelTask() {
      ActionWrappers = new List<ActionWrapper>();
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    public AsyncParallelTask(string name)
      : this() {
      Name = name;
    }

    /// <summary>
    /// Adds a wrapped action to the task.
    /// </summary>
    public AsyncParallelTask<T> AddAsyncAction<TNext>(object key, Action<T, Action<TNext>> action, Action<TNext> actionCallback)
      where TNext : IHasAsyncEventArgs
    {
      // A null key gets a fresh Guid, so unnamed actions never collide with each other.
      if (key == null) key = Guid.NewGuid();
      // Keys index the completion map, so a duplicate would make the dictionary build fail at
      // execution; reject it here instead.
      if (ActionWrappers.Any(w => w.Key.Equals(key))) {
        throw new InvalidOperationException("Each async action requires a unique key.  This key has already been used within this task.");
      }
      var wrapper = new ActionWrapper<TNext>(key, action, actionCallback);
      ActionWrappers.Add(wrapper);
      return this;
    }

    /// <summary>
    /// Adds an exception handling action to the task.
    /// </summary>
    public AsyncParallelTask<T> AddExceptionHandler(Action<AsyncParallelTaskExceptionArgs> action) {
      ExceptionHandler = action;
      return this;
    }

    /// <summary>
    /// Executes the task.
    /// </summary>
    /// <param name="completedAction"></param>
    public void Execute(Action<AsyncParallelTaskCompletedArgs> completedAction) {
      // With no input supplied, every action receives default(T), which is null for reference
      // types.
      this.Execute(default(T), completedAction);
    }

    /// <summary>
    /// Executes the task with user provided arguments.
    /// </summary>
    public void Execute(T args, Action<AsyncParallelTaskCompletedArgs> completedAction) {
      var t = args;
      // A new manager per run keeps results and errors separate when the same task is executed
      // more than once.
      var mgr = new ExecutionManager(this, completedAction);
      mgr.Execute(t);
    }

    #region ExecutionManager

    internal class ExecutionManager {
      private object _lock = new object();

      public ExecutionManager(AsyncParallelTask<T> task, Action<AsyncParallelTaskCompletedArgs> completedAction) {
        Task = task;
        CompletedAction = completedAction;
        // Every action starts with a null entry; the task counts as complete only once all entries
        // are non-null.
        CompletionMap = task.ActionWrappers.ToDictionary(w => w.Key, w => (AsyncEventArgs)null);
        Errors = new List<AsyncParallelTaskExceptionArgs>();
      }

      public T ExecutionInput { get; private set; }

      public void Execute(T input) {
        ExecutionInput = input;
        // With no actions, nothing would ever call MarkCompleted, so completion is reported
        // straight away.
        if (!Task.ActionWrappers.Any()) {
          CompletedAction(new AsyncParallelTaskCompletedArgs(Task, ExecutionInput, CompletionMap, Errors));
          return;
        }
        foreach (var wrapper in Task.ActionWrappers) {
          try {
            // Actions are started one after another on this thread; their callbacks may arrive
            // later and in any order.
            wrapper.ExecuteLocal(this, input);
          } catch (Exception e) {
            var args = new AsyncEventArgs(e, false, null);
            MarkCompleted(wrapper, args);
            // A finished run means the handler forced completion, so the remaining actions are
            // never started.
            if (Finished) return;
          }
        }
      }

      public void MarkCompleted(ActionWrapper wrapper, AsyncEventArgs asyncArgs) {
        // Callbacks may arrive on different threads, so map updates and the completion check are
        // serialized.
        lock (_lock) {
          // Results that arrive after a forced completion are dropped, so the completed callback
          // runs only once.
          if (Finished) return;
          CompletionMap[wrapper.Key] = asyncArgs;
          if (asyncArgs != null && asyncArgs.HasError) {
            // An error already handled by the operation is recorded but not passed to the handler
            // again.
            if (asyncArgs.IsErrorHandled) {
              var e = new AsyncParallelTaskExceptionArgs(Task, wrapper.Key, asyncArgs.UserState, asyncArgs.Error);
              Errors.Add(e);
            } else if (!HandleException(wrapper, asyncArgs)) {
              // A forced completion has already called Finish, so no further checking is needed.
              return;
            }            
          }
          var cm = CompletionMap.Values;
          // For example, with three actions and two results in, the check fails until the third
          // callback stores a non-null entry.
          var r = cm.All(args => args != null);
          if (r) {
            Finish();
          }        
        }
      }

      private AsyncParallelTask<T> Task {
        get;
        set;
      }

      private Action<AsyncParallelTaskCompletedArgs> CompletedAction {
        get;
        set;
      }

      private Dictionary<object, AsyncEventArgs> CompletionMap {
        get;
        set;
      }

      private List<AsyncParallelTaskExceptionArgs> Errors {
        get;
        set;
      }

      /// <summary>
      /// The Finished flag makes sure CompletedAction is called at most once per run.
      /// </summary>
      private void Finish() {
        if (Finished) return;
        Finished = true;
        var args = new AsyncParallelTaskCompletedArgs(Task, ExecutionInput, CompletionMap, Errors);
        CompletedAction(args);
      }

      private bool Finished {
        get;
        set;
      }

      /// <summary>
      /// The lock is re-entrant, so calling this from MarkCompleted while already holding it does
      /// not deadlock.
      /// </summary>
      private bool HandleException( ActionWrapper wrapper, AsyncEventArgs args) {
        lock (_lock) {
          var e = new AsyncParallelTaskExceptionArgs(Task, wrapper.Key, args.UserState, args.Error);
          // The Task.ExceptionHandler getter already falls back to the default, so the else branch
          // only runs when both are null.
          if (Task.ExceptionHandler != null) {
            Task.ExceptionHandler(e);
          } else if (AsyncParallelTask.DefaultExceptionHandler != null) {
            AsyncParallelTask.DefaultExceptionHandler(e);
          }
          Errors.Add(e);
          // The error is marked as handled so that later processing does not handle it again.
          args.MarkErrorAsHandled();
          // Returns false when the handler requested forced completion, which tells callers to
          // stop further work.
          if (e.ForceCompletion) {
            Finish();
            return false;
          } else {
            return true;
          }
        }
      }
    }
    #endregion

    #region ActionWrapper
    internal abstract class ActionWrapper {
      public object Key {
        get;
        protected set;
      }

      public void ExecuteLocal(ExecutionManager parentManager, T args) {
        ExecuteLocalCore(parentManager, args);
      }

      protected abstract void ExecuteLocalCore(ExecutionManager parentManager, T args);
    }

    internal class ActionWrapper<TNext> : ActionWrapper 
      where TNext : IHasAsyncEventArgs
    {
      public ActionWrapper(object key, Action<T, Action<TNext>> action, Action<TNext> individualCallback) {
        Key = key;
        AsyncAction = action;
        IndividualCallback = individualCallback;
      }

      protected override void ExecuteLocalCore(ExecutionManager parentManager, T args) {
        AsyncAction(args, GetHandledAction(parentManager));
      }

      private Action<T, Action<TNext>> AsyncAction {
        get;
        set;
      }

      private Action<TNext> IndividualCallback {
        get;
        set;
      }

      private Action<TNext> GetHandledAction(ExecutionManager parentManager) {
        return op => {
          if (IndividualCallback != null) {
            try {
              IndividualCallback(op);
            } catch (Exception e) {
              // If the user callback throws, that exception replaces the operation's own result,
              // so the action still completes and the error reaches the task.
              var args = new AsyncEventArgs(e, false, op.AsyncArgs.UserState);
              parentManager.MarkCompleted(this, args);
              return;
            }
          }
          // The action is marked complete only after the user callback has seen the result.
          parentManager.MarkCompleted(this, op.AsyncArgs);
        };
      }
    }


    #endregion
    internal List<ActionWrapper> ActionWrappers {
      get;
      set;
    }
  }

  /// <summary>
  /// Args object sent into the exception handler when an exception occurs within the task.
  /// </summary>
  public class AsyncParallelTaskExceptionArgs {
    /// <summary>
    /// Constructor.  Note that these args are created by the framework and should never be created elsewhere.
    /// </summary>
    public AsyncParallelTaskExceptionArgs(AsyncParallelTask task, object actionKey, object userState, Exception e) {
      AsyncTask = task;
      ActionKey = actionKey;
      UserState = userState;
      Exception = e;
    }

    /// <summary>
    /// The async task.
    /// </summary>
    public AsyncParallelTask AsyncTask {
      get;
      private set;
    }

    /// <summary>
    /// The key for the original action.
    /// </summary>
    public object ActionKey {
      get;
      private set;
    }

    /// <summary>
    /// The original user state.
    /// </summary>
    public object UserState {
      get;
      private set;
    }

    /// <summary>
    /// The exception that occured.
    /// </summary>
    public Exception Exception {
      get;
      private set;
    }

    /// <summary>
    /// Indicate if this exception has been 'handled' and the default behavior should be ignored.
    /// A handled exception will also trigger action completion.
    /// </summary>
    public bool Handled {
      get;
      set;
    }

    /// <summary>
    /// Indicate if this exception should force completion of the overall task.
    /// This can be used to override the default behavior for complete failure.
    /// </summary>
    public bool ForceCompletion {
      get;
      set;
    }
  }

  /// <summary>
  /// Args object sent to the action handler once the task is complete.
  /// </summary>
  public class AsyncParallelTaskCompletedArgs {
    /// <summary>
    /// Constructor.  Note that these args are created by the framework and should never be created elsewhere.
    /// </summary>
    public AsyncParallelTaskCompletedArgs(AsyncParallelTask task, object executionInput, Dictionary<object, AsyncEventArgs> completionMap, IEnumerable<AsyncParallelTaskExceptionArgs> errors) {
      AsyncTask = task;
      ExecutionInput = executionInput;
      // The map and the errors are copied, so later changes in the manager do not alter args
      // already handed out.
      CompletionMap = new Dictionary<object, AsyncEventArgs>(completionMap);
      Errors = errors.ToList();
    }

    /// <summary>
    /// The async task.
    /// </summary>
    public AsyncParallelTask AsyncTask {
      get;
      private set;
    }

    /// <summary>
    /// The original execution input.
    /// </summary>
    public object ExecutionInput {
      get;
      private set;
    }

    /// <summary>
    /// Returns a map of all operations.
    /// </summary>
    public Dictionary<object, AsyncEventArgs> CompletionMap {
      get;
      private set;
    }

    /// <summary>
    /// Returns a list of all errors.
    /// </summary>
    public List<AsyncParallelTaskExceptionArgs> Errors {
      get;
      private set;
    }

    /// <summary>
    /// True if the task completed for all actions.
    /// </summary>
    public bool Completed {
      get {
        // False after a forced completion that left some actions without results.
        return CompletionMap.Values.All(args => args != null);
      }
    }

    /// <summary>
    /// True if all actions were successfull.
    /// </summary>
    public bool Ok {
      get {
        // Any recorded error counts, including errors that a handler marked as handled.
        return !Errors.Any();
      }
    }
  }
}
