/*
 * Runs a coroutine one yielded operation at a time. Process advances the enumerator once, records
 * the item on the CoroutineOperation and subscribes HandleCompletedAndProcessNext, which calls
 * Process again only if that item finished normally. The operation completes when the enumerator
 * is exhausted, when a step throws, or when a step ends cancelled, with an unhandled error, or by
 * a forced exit.
 */
using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel
{
  internal class CoroutineSerialProcessor : CoroutineProcessor
  {
    public CoroutineSerialProcessor(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null)
      : base(coroutine, completedHandler) {

    }

    public CoroutineSerialProcessor(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null)
      : base(coroutine, completedHandler) {

    }
    protected override void Process() {
      // With IsSerial true, OnCompleted skips cancelling the pending notification items.
      CoroutineOperation.IsSerial = true;

      bool movedNext = false;
      try {
        movedNext = Enumerator.MoveNext();
        // The body may cancel the operation while yielding, and cancelling already completed it,
        // so stop here.
        if (CoroutineOperation.Cancelled) return;
      }
      catch (Exception ex) {
        CoroutineOperation.OnError(ex);
        return;
      }

      if (movedNext) {
        var current = Enumerator.Current;

        CoroutineOperation.NotificationItems.Add(current);
        current.WhenCompleted(HandleCompletedAndProcessNext);
      }
      else CoroutineOperation.OnCompleted(null);
    }

    private void HandleCompletedAndProcessNext(INotifyCompletedArgs args) {
      var ceArgs = args as CoroutineCompletedEventArgs;
      // A forced exit from a yielded coroutine ends this one too, passing along its Result when
      // that is not null.
      if (ceArgs != null && ceArgs.WasForcedExit) {
        if (ceArgs.Result != null) {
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

      Process();
    }
  }
}
