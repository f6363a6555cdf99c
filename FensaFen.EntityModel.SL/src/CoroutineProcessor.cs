/*
 * Base for running a coroutine: it holds one of two coroutine delegates and creates the
 * CoroutineOperation that reports the outcome. Start gets the enumerator and then hands control to
 * the subclass's Process. Start must run before Process, because Enumerator is only set there.
 */
using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel
{
  internal abstract class CoroutineProcessor
  {
    Func<IEnumerable<INotifyCompleted>> _coroutineWithoutOp;

    Func<CoroutineOperation, IEnumerable<INotifyCompleted>> _coroutineWithOp;    
    
    public CoroutineProcessor(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      _coroutineWithoutOp = coroutine;
      CoroutineOperation = new CoroutineOperation(completedHandler);
    }

    public CoroutineProcessor(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      _coroutineWithOp = coroutine;
      CoroutineOperation = new CoroutineOperation(completedHandler);
    }

    public CoroutineOperation CoroutineOperation {
      get;
      private set;
    }

    public void Start() {
      try {
        // An exception thrown while calling the coroutine delegate or getting its enumerator is
        // reported through OnError instead of escaping Start. Process is then skipped.
        Enumerator = Coroutine().GetEnumerator();
      }
      catch (Exception ex) {
        CoroutineOperation.OnError(ex);
        return;
      }

      Process();
    }

    /// <summary>
    /// Returns a partially enumerated sequence
    /// </summary>
    protected IEnumerator<INotifyCompleted> Enumerator {
      get;
      private set;
    }

    private IEnumerable<INotifyCompleted> Coroutine() {
      if (_coroutineWithOp != null) return _coroutineWithOp(CoroutineOperation);
      return _coroutineWithoutOp();
    }

    protected abstract void Process();
  }
}
