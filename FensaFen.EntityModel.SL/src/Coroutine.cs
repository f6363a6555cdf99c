using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A coroutine is a generalisation of a routine (e.g. a subroutine) in which execution can be 
  /// suspended in the middle and later resumed. In this way, whereas one subroutine will be called by another and always 
  /// complete before control is returned to the caller, coroutines cooperatively multitask with one another.
  /// http://en.wikipedia.org/wiki/Coroutine
  /// </summary>
  public static class Coroutine {
    /// <summary>
    /// The iterator is stepped one yielded operation at a time, so each step starts after the
    /// previous one completes.
    /// </summary>
    public static CoroutineOperation Start(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      var coproc = new CoroutineSerialProcessor(coroutine, completedHandler);
      coproc.Start();
      return coproc.CoroutineOperation;
    }

    /// <summary>
    /// This overload hands the coroutine its own operation, so the body can read or set the outcome
    /// while it runs.
    /// </summary>
    public static CoroutineOperation Start(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      var coproc = new CoroutineSerialProcessor(coroutine, completedHandler);
      coproc.Start();
      return coproc.CoroutineOperation;
    }

    /// <summary>
    /// All yielded operations are started without waiting for the ones before them to complete.
    /// </summary>
    public static CoroutineOperation StartParallel(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      var coproc = new CoroutineParallelProcessor(coroutine, completedHandler);
      coproc.Start();
      return coproc.CoroutineOperation;
    }

    public static CoroutineOperation StartParallel(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      var coproc = new CoroutineParallelProcessor(coroutine, completedHandler);
      coproc.Start();
      return coproc.CoroutineOperation;
    }

    public static void Cancel(CoroutineOperation coroutineOperation) {
      coroutineOperation.Cancel();
    }

    public static CoroutineOperation Return(object result) {
      // Both flags are false, so this operation reports success carrying the given result.
      return new CoroutineOperation(result, null, false, false);
    }

    public static CoroutineOperation Fail(Exception error, bool isErrorHandled = false, bool cancelled = false ) {
      // An unhandled error by default; set isErrorHandled when the caller has already dealt with
      // it.
      return new CoroutineOperation(null, error, isErrorHandled, cancelled);
    }
  }
}
