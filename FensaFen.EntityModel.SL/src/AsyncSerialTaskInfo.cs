/*
 * Holds the ordered list of tasks that make up an AsyncSerialTask chain; each task stores its list
 * index as SequenceNumber, and previous and next lookups index the list with it. The copying
 * constructor clones another root's tasks up to and including a given final task. An execution
 * therefore runs on private copies that stop where the caller asked, and the original chain stays
 * reusable. The two args classes carry a caught exception with handler-set flags, and a finished
 * chain's result.
 */
using System;
using System.Collections.Generic;
namespace FensaFen.EntityModel {

  /// <summary>
  /// An internal class used by the AsyncSerialTask framework.
  /// </summary>
  internal class AsyncSerialRoot {
    public AsyncSerialRoot(AsyncSerialTask rootTask, string name) {
      Tasks = new List<AsyncSerialTask>();
      // A null name is stored as an empty string.
      this.Name = String.IsNullOrEmpty(name) ? String.Empty : name;
      AddTask(rootTask);
    }

    public AsyncSerialRoot(AsyncSerialRoot info, AsyncSerialTask finalTask) {
      Tasks = new List<AsyncSerialTask>();
      Name = info.Name;
      ExceptionHandler = info.ExceptionHandler;
      foreach (var task in info.Tasks) {
        // Clone copies only the delegate, so Tag is copied here; AddTask then points the clone at
        // this root and gives it its new position.
        var newTask = task.Clone();
        newTask.Tag = task.Tag;
        AddTask(newTask);
        // Stopping here keeps tasks appended after the final task in the original chain out of
        // this run.
        if (task.Equals(finalTask)) {
          break;
        }
      }
    }

    public AsyncSerialTask RootTask {
      // Index 0 holds the task given to the first constructor; an empty list would make this
      // throw.
      get { return Tasks[0]; }
    }

    public String Name {
      get;
      private set;
    }
    public Action<AsyncSerialTaskExceptionArgs> ExceptionHandler {
      get;
      set;
    }

    public List<AsyncSerialTask> Tasks {
      get;
      private set;
    }
    public void AddTask(AsyncSerialTask task) {
      task.Root = this;
      Tasks.Add(task);
      // Tasks are only appended, so the number equals the index; for example the third task added
      // gets 2.
      task.SequenceNumber = Tasks.Count - 1;
    }

    public AsyncSerialTask GetPrevTask(AsyncSerialTask task) {
      if (task.SequenceNumber == 0) return null;
      return Tasks[task.SequenceNumber - 1];
    }

    public AsyncSerialTask GetNextTask(AsyncSerialTask task) {
      // The last task gets null, which ends the chain.
      if (task.SequenceNumber == Tasks.Count - 1) return null;
      return Tasks[task.SequenceNumber + 1];
    }
  }

  /// <summary>
  /// An argument that is is returned to the action set by either the
  /// <see cref="AsyncSerialTask.DefaultExceptionHandler"/> or 
  /// <see cref="AsyncSerialTask.ExceptionHandler"/> when an exception occurs in
  /// an AsyncSerialTask chain.
  /// </summary>
  public class AsyncSerialTaskExceptionArgs {
    public AsyncSerialTaskExceptionArgs(AsyncSerialTask task, Exception e) {
      AsyncTask = task;
      Exception = e;
    }
    public AsyncSerialTask AsyncTask {
      get;
      set;
    }
    public Exception Exception {
      get;
      private set;
    }

    /// <summary>
    /// HandleException rethrows when this stays false; when true, Continue decides whether an
    /// asynchronous task goes on to the next one.
    /// </summary>
    public Boolean Handled {
      get;
      set;
    }

    public Boolean Continue {
      get;
      set;
    }
  }

  public class AsyncSerialTaskCompletedArgs<T> {
    public AsyncSerialTaskCompletedArgs(AsyncSerialTask task, object executionInput, T result) {
      AsyncTask = task;
      ExecutionInput = executionInput;
      Result = result;
    }
    public AsyncSerialTask AsyncTask {
      get;
      private set;
    }
    public object ExecutionInput {
      get;
      private set;
    }
    public T Result {
      get;
      private set;
    }
  }
}
