/*
 * Runs a coroutine's tasks at the same time. Process pulls every task from the iterator at once,
 * and a CompletionItem watches each task. Successful or handled completions are counted, and the
 * coroutine completes only when the iterator is drained and the count reaches the number of tasks.
 * A cancelled task, an unhandled error or a forced exit completes it at once, which also cancels
 * the tasks still pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  internal class CoroutineParallelProcessor : CoroutineProcessor {

    public CoroutineParallelProcessor(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) : base(coroutine, completedHandler) {
    }

    public CoroutineParallelProcessor(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) : base(coroutine, completedHandler) {
    }

    protected override void Process() {
      CoroutineOperation.IsSerial = false;
      var moreRemain = true;

      while (moreRemain) {
        moreRemain = false;
        try {
          moreRemain = Enumerator.MoveNext();
          // Stops quietly if the coroutine body cancelled its own operation while advancing.
          if (CoroutineOperation.Cancelled) return;
        } catch (Exception ex) {
          CoroutineOperation.OnError(ex);
          return;
        }
        if (moreRemain) {
          var task = Enumerator.Current;
          CoroutineOperation.NotificationItems.Add(task);
          CompletionItem.RegisterHandler(this, task);
        }
      }
      _coroutineCompleted = true;
      // in case tasks have all completed synchronously
      var numRegistered = CoroutineOperation.NotificationItems.Count;
      // Tasks that complete synchronously during registration are counted, but they cannot finish
      // the coroutine until _coroutineCompleted is set. For example, three tasks that all finish
      // synchronously give a count of 3, so completion happens here; an empty iterator completes
      // at once.
      if (numRegistered == 0 || numRegistered <= _completedCount) {
        CoroutineOperation.OnCompleted(null);
      }
    }

    private bool _coroutineCompleted;
    private int _completedCount;

    /// <summary>
    /// For example, with three tasks where two finish before the iterator is drained, the third
    /// brings the count to 3 with the flag set, and the operation completes.
    /// </summary>
    internal void HandleCompleted(CompletionItem completionItem) {
      _completedCount++;
      if (_completedCount >= CoroutineOperation.NotificationItems.Count && _coroutineCompleted) {
        CoroutineOperation.OnCompleted(null);
      }
    }

    #region CompletionItem class

    /// <summary>
    /// One instance per task, linking the task's completion callback to the processor; the callback
    /// registration is the only thing that holds it.
    /// </summary>
    internal class CompletionItem {

      public static void RegisterHandler(CoroutineParallelProcessor enumeratorState, INotifyCompleted operation) {
        new CompletionItem(enumeratorState, operation);
      }

      private CompletionItem(CoroutineParallelProcessor enumeratorState, INotifyCompleted operation) {
        _enumeratorState = enumeratorState;
        operation.WhenCompleted(HandleCompleted);
      }
      private void HandleCompleted(INotifyCompletedArgs args) {
        // Completions that arrive after the coroutine has ended, for example after a sibling
        // failed or the operation was cancelled, are ignored.
        if (CoroutineOperation.IsCompleted) return;
                
        var cca = args as CoroutineCompletedEventArgs;
        if (cca != null && cca.WasForcedExit) {
          if (cca.Result != null) {
            CoroutineOperation.Result = cca.Result;
          }
          CoroutineOperation.OnCompleted(args);
          return;
        }
        if (args.Cancelled) {
          CoroutineOperation.OnCompleted(args);
          return;
        }
        // Handled errors fall through and count as successful completions.
        if (args.Error != null && !args.IsErrorHandled) {
          CoroutineOperation.OnCompleted(args);
          return;
        }
        _enumeratorState.HandleCompleted(this);
      }

      private CoroutineParallelProcessor _enumeratorState;

      private CoroutineOperation CoroutineOperation { get { return _enumeratorState.CoroutineOperation; } }
      
    }

    #endregion
    
  }


}
