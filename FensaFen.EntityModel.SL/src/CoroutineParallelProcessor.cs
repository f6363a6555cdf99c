using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel
{
  internal class CoroutineParallelProcessor : CoroutineProcessor
  {
    // Tracks when the coroutine has finished yielding its operations
    bool _coroutineCompleted;

    // This tracks how many operations completed successfully. Once this reaches the size
    // of NotificationItems and the coroutine has finished, the CoroutineOperation
    // is marked as completed.
    int _completedCount;

    public CoroutineParallelProcessor(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null)
      : base(coroutine, completedHandler) {

    }
    public CoroutineParallelProcessor(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null)
      : base(coroutine, completedHandler) {

    }

    protected override void Process() {
      // Tells OnCompleted to cancel siblings still pending when one item ends the coroutine.
      CoroutineOperation.IsSerial = false;

      bool movedNext = true;
      // Pulls every item at once and starts tracking each one, without waiting for earlier items
      // to finish.
      while (movedNext) {
        movedNext = false;
        try {
          movedNext = Enumerator.MoveNext();

          // The body may cancel the operation while yielding; cancelling already completed it.
          if (CoroutineOperation.Cancelled) return;
        }
        catch (Exception ex) {
          CoroutineOperation.OnError(ex);
          return;
        }

        if (movedNext) {
          var current = Enumerator.Current;

          CoroutineOperation.NotificationItems.Add(current);
          // The completion callback may fire synchronously, before this loop ends. That is why
          // completions are counted and checked again after the loop.
          CompletionItem.RegisterHandler(this, current);
        }
      }

      // Mark the coroutine as completed
      _coroutineCompleted = true;

      // Handle the cases where there are 0 items in NotificationItems
      // or the only items in NotificationItems have alread completed
      int count = CoroutineOperation.NotificationItems.Count;
      // Covers an empty sequence, and items that all finished during the loop. For example, with 3
      // items that each completed synchronously, count is 3 and _completedCount is 3, so the
      // coroutine completes here.
      if (count == 0 || count <= _completedCount) {
        CoroutineOperation.OnCompleted(null);
      }
    }

    /// <summary>
    /// Counts only successful or handled completions; forced exit, cancel and unhandled error
    /// bypass this.
    /// </summary>
    internal void HandleCompleted(CompletionItem completionItem) {
      _completedCount++;

      // If the coroutine has completed and we have as many acknowledged
      // completions as objects in NotificationItems
      if (_completedCount >= CoroutineOperation.NotificationItems.Count && _coroutineCompleted) {
        CoroutineOperation.OnCompleted(null);
      }
    }

    internal class CompletionItem {
      /// <summary>
      /// The instance stays reachable only through the completion callback it registers.
      /// </summary>
      public static void RegisterHandler(CoroutineParallelProcessor enumeratorState, INotifyCompleted operation) {
        // Constructor attaches to the completed event, no point in keeping
        //  a reference in memory since it won't be referred to anywhere
        new CompletionItem(enumeratorState, operation);
      }

      private CompletionItem(CoroutineParallelProcessor enumeratorState, INotifyCompleted operation) {
        _enumeratorState = enumeratorState;
        operation.WhenCompleted(HandleCompleted);
      }

      /// <summary>
      /// Order matters: a forced exit is checked first so its Result is kept, then cancellation,
      /// then an unhandled error. Each of these ends the coroutine at once.
      /// </summary>
      private void HandleCompleted(INotifyCompletedArgs args) {
        var ceArgs = args as CoroutineCompletedEventArgs;

        // This one completed because the coroutine was exited prematurely
        if (ceArgs != null && ceArgs.WasForcedExit) {
          if (ceArgs.Result != null) {
            // A null Result does not overwrite a value already set on the operation.
            CoroutineOperation.Result = ceArgs.Result;
          }
          CoroutineOperation.OnCompleted(args);
          return;
        }

        // This one was cancelled, don't continue
        if (args.Cancelled) {
          CoroutineOperation.OnCompleted(args);
          return;
        }

        // If the error has not been handled, we can be completed
        if (args.Error != null && args.IsErrorHandled == false) {
          CoroutineOperation.OnCompleted(args);
          return;
        }

        _enumeratorState.HandleCompleted(this);
      }

      private CoroutineOperation CoroutineOperation {
        get {
          return _enumeratorState.CoroutineOperation;
        }
      }

      private CoroutineParallelProcessor _enumeratorState;
    }
  }
}
