/*
 * Runs a coroutine one task at a time. Process advances the iterator by one step and subscribes to
 * the yielded task, and that task's completion calls Process again. The coroutine body therefore
 * runs between tasks and sees each one finished. The coroutine ends when the iterator is
 * exhausted, when the body throws, or when a task is cancelled, fails unhandled or forces an exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Implements an IEnumerator which is useful if persisting the state of the enumeration across asynch calls.
  /// The code support the protocol implemented by "Coroutine" and others.
  /// Most developers will not need to use it.
  /// </summary>
  internal class CoroutineSerialProcessor : CoroutineProcessor {

    public CoroutineSerialProcessor(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null)
      : base(coroutine, completedHandler) {
    }

    public CoroutineSerialProcessor(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null)
      : base(coroutine, completedHandler) {
      
    }

    protected override void Process() {
      CoroutineOperation.IsSerial = true;
      var moreRemain = false;

      try {
        moreRemain = Enumerator.MoveNext();
        if (CoroutineOperation.Cancelled) return;

      } catch (Exception ex) {
        CoroutineOperation.OnError(ex);
        return;
      }
      if (moreRemain) {
        var task = Enumerator.Current;
        CoroutineOperation.NotificationItems.Add(task);
        // If a task reports completion synchronously, the next step runs nested inside this call.
        task.WhenCompleted(HandleCompletedAndProcessNext);
      } else {
        // Running out of items is the normal way for the coroutine to finish.
        CoroutineOperation.OnCompleted(null);
      }
    }

    private void HandleCompletedAndProcessNext(INotifyCompletedArgs args) {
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
      // A handled error is not fatal, and the iterator continues with its next step.
      if (args.Error != null && !args.IsErrorHandled) {
        CoroutineOperation.OnCompleted(args);
        return;
      }
      Process();
    }
  }


}
