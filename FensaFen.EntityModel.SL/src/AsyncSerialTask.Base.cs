using System;

namespace FensaFen.EntityModel {
  [Obsolete("Will be removed after 3/1/2011 - Use Coroutine class instead.")]
  /// <summary>
  /// Provides helper methods designed to fascilitate the use of the AsyncSerialTask class.
  /// </summary>
  public abstract class AsyncSerialTask {

    /// <summary>
    /// Creates a task object with the specified input and output types.  The only
    /// forms of this that are meant for actual usage are the parameterless version
    /// and the version with a type parameter, where the input and output types are
    /// the same. 
    /// </summary>
    public static AsyncSerialTask<object, object> Create() {
      return Create<object>();
    }

    public static AsyncSerialTask<object, object> Create(string name) {
      return Create<object>(name);
    }

    public static AsyncSerialTask<T, T> Create<T>() {
      return Create<T>(null);
    }

    /// <summary>
    /// The root is an identity task, so the first added step receives the execution input.
    /// </summary>
    public static AsyncSerialTask<T, T> Create<T>(string name) {
      var task = new AsyncSerialTask_sync<T, T>((t) => { return t; });
      task.Root = new AsyncSerialRoot(task, name);
      return task;
    }

    /// <summary>
    /// Provides a global exception handler for all AsyncSerialTask's created
    /// from this assembly. Each individual AsyncSerialTask may also have its
    /// own ExceptionHandler action assigned, in which case the individual 
    /// task action is called instead of the default applied here.
    /// If neither this action nor ExceptionHandler are set, then the default
    /// behavior is to rethrow the exception.
    /// </summary>
    public static Action<AsyncSerialTaskExceptionArgs> DefaultExceptionHandler {
      get;
      set;
    }

    /// <summary>
    /// Provides a local exception handler for all AsyncSerialTask's created
    /// using this instance. 
    /// </summary>
    public Action<AsyncSerialTaskExceptionArgs> ExceptionHandler {
      // The chain's own handler wins over the static default; null means errors are rethrown.
      get {
        if (Root.ExceptionHandler != null) return Root.ExceptionHandler;
        if (DefaultExceptionHandler != null) return DefaultExceptionHandler;
        return null;
      }
      set { Root.ExceptionHandler = value; }
    }

    public String Name {
      get { return Root.Name; }
    }

    public Int32 SequenceNumber {
      get;
      internal set;
    }

    public Object Tag {
      get;
      set;
    }

    internal AsyncSerialTask PrevAsyncTask {
      get { return Root.GetPrevTask(this); }
    }

    internal virtual AsyncSerialTask NextAsyncTask {
      get { return Root.GetNextTask(this); }
    }

    /// <summary>
    /// Makes an AsyncSerialTaskExceptionArgs object and passes it to the
    /// ExceptionHandler if one is set, otherwise to the DefaultExceptionHandler.
    /// The exception is rethrown unless a handler marks it handled.
    /// </summary>
    protected bool HandleException(Exception e) {
      var args = new AsyncSerialTaskExceptionArgs(this, e);
      if (ExceptionHandler != null) {
        ExceptionHandler(args);
      } else if (DefaultExceptionHandler != null) {
        DefaultExceptionHandler(args);
      }

      if (!args.Handled) {
        throw args.Exception;
      } else {
        return args.Continue;
      }
    }

    /// <summary>
    /// Exceptions from the task body go to the handler instead of propagating directly.
    /// </summary>
    internal void ExecuteLocal(object args) {
      try {
        ExecuteLocalCore(args);
      } catch (Exception ex) {
        HandleException(ex);
      }
    }

    internal AsyncSerialRoot Root {
      get;
      set;
    }

    internal abstract AsyncSerialTask Clone();
    internal abstract void ExecuteLocalCore(object args);

  }
}
