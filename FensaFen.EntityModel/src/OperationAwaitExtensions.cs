using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Makes the async query operations awaitable: the await resumes when the operation completes,
  /// on the synchronization context that awaited, with the operation's results; a failed
  /// operation's error is marked handled and thrown from the await, a cancelled one throws
  /// TaskCanceledException.
  /// </summary>
  public static class OperationAwaitExtensions {

    /// <summary>Awaits the query; the result is the entities it returned.</summary>
    public static TaskAwaiter<IEnumerable<T>> GetAwaiter<T>(this EntityQueryOperation<T> operation) {
      return ToTask(operation, op => op.Results).GetAwaiter();
    }

    /// <summary>Awaits the scalar query; the result is its value.</summary>
    public static TaskAwaiter<T> GetAwaiter<T>(this EntityScalarQueryOperation<T> operation) {
      return ToTask(operation, op => op.Result).GetAwaiter();
    }

    private static Task<TResult> ToTask<TOperation, TResult>(TOperation operation, Func<TOperation, TResult> getResult)
        where TOperation : BaseOperation {
      var tcs = new TaskCompletionSource<TResult>();
      operation.Completed += (s, e) => {
        if (operation.CompletedSuccessfully) {
          tcs.SetResult(getResult(operation));
        } else if (operation.Cancelled) {
          tcs.SetCanceled();
        } else {
          operation.MarkErrorAsHandled();
          tcs.SetException(operation.Error);
        }
      };
      return tcs.Task;
    }
  }
}
