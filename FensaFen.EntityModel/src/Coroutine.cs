/*
 * Entry points for running an iterator of asynchronous steps as one CoroutineOperation. Start uses
 * a serial processor that waits for each yielded task before asking for the next. StartParallel
 * uses a parallel processor that pulls every task at once and completes when all have finished.
 * Each overload builds the processor, starts it on the calling thread and returns its operation,
 * which may already be complete. Return and Fail build operations that are already finished and,
 * when yielded inside a coroutine, end it early.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  public static class Coroutine {
    
    public static CoroutineOperation Start(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      var processor = new CoroutineSerialProcessor(coroutine, completedHandler);
      processor.Start();
      return processor.CoroutineOperation;
    }

    /// <summary>
    /// The iterator function receives the operation being built, so its body can read or set that
    /// operation while it runs.
    /// </summary>
    public static CoroutineOperation Start(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      var processor = new CoroutineSerialProcessor(coroutine, completedHandler);
      processor.Start();
      return processor.CoroutineOperation;
    }

    public static CoroutineOperation Start(IEnumerable<Func<INotifyCompleted>> asyncFns, Action<CoroutineOperation> completedHandler = null) {
      // Functions are wrapped rather than called here, so each asynchronous call starts only when
      // the processor advances to it.
      var processor = new CoroutineSerialProcessor(() => ConvertToIterator(asyncFns), completedHandler);
      processor.Start();
      return processor.CoroutineOperation;
    }

    public static CoroutineOperation Start(Func<CoroutineOperation, IEnumerable<Func<INotifyCompleted>>> asyncFns, Action<CoroutineOperation> completedHandler = null) {
      var processor = new CoroutineSerialProcessor((coop) => ConvertToIterator(asyncFns(coop)), completedHandler);
      processor.Start();
      return processor.CoroutineOperation;
    }

    public static CoroutineOperation StartParallel(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      var processor = new CoroutineParallelProcessor(coroutine, completedHandler);
      processor.Start();
      return processor.CoroutineOperation;
    }

    public static CoroutineOperation StartParallel(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      var processor = new CoroutineParallelProcessor(coroutine, completedHandler);
      processor.Start();
      return processor.CoroutineOperation;
    }

    public static CoroutineOperation StartParallel(IEnumerable<Func<INotifyCompleted>> asyncFns, Action<CoroutineOperation> completedHandler = null) {
      var processor = new CoroutineParallelProcessor(() => ConvertToIterator(asyncFns), completedHandler);
      processor.Start();
      return processor.CoroutineOperation;
    }

    public static CoroutineOperation StartParallel(Func<CoroutineOperation, IEnumerable<Func<INotifyCompleted>>> asyncFns, Action<CoroutineOperation> completedHandler = null) {
      var processor = new CoroutineParallelProcessor((coop) => ConvertToIterator(asyncFns(coop)), completedHandler);
      processor.Start();
      return processor.CoroutineOperation;
    }

    public static void Cancel(CoroutineOperation coroutineOperation) {
      coroutineOperation.Cancel();
    }
    
    /// <summary>
    /// The result is marked complete and forced-exit; a processor that sees it complete ends the
    /// enclosing coroutine and copies a non-null result into its own Result.
    /// </summary>
    public static CoroutineOperation Return(Object result) {
      return new CoroutineOperation(result);
    }

    /// <summary>
    /// Also forced-exit, so yielding it stops the coroutine; an unhandled error is then rethrown by
    /// CoroutineOperation after completion handlers have run.
    /// </summary>
    public static CoroutineOperation Fail(Exception error, Boolean isErrorHandled = false, Boolean cancelled = false) {
      return new CoroutineOperation(null, error, isErrorHandled, cancelled);
    }

    /// <summary>
    /// This is lazy: each function is invoked only when MoveNext reaches it, so in serial mode a
    /// call begins after the previous task completes.
    /// </summary>
    private static IEnumerable<INotifyCompleted> ConvertToIterator(IEnumerable<Func<INotifyCompleted>> asyncFns) {
      var enumerator = asyncFns.GetEnumerator();
      while (enumerator.MoveNext()) {
        yield return enumerator.Current();
      }
    }

  }
}
