using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Implements an IEnumerator which is useful if persisting the state of the enumeration across asynch calls.
  /// The code support the protocol implemented by "Coroutine" and others.
  /// Most developers will not need to use it.
  /// </summary>
  internal abstract class CoroutineProcessor {
    private Func<IEnumerable<INotifyCompleted>> _coroutineWithoutOp;
    private Func<CoroutineOperation, IEnumerable<INotifyCompleted>> _coroutineWithOp;

    /// <summary>
    /// Two forms: this one takes a plain iterator. The other passes the iterator its own
    /// CoroutineOperation so it can inspect or cancel it.
    /// </summary>
    public CoroutineProcessor(Func<IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      _coroutineWithoutOp = coroutine;
      CoroutineOperation = new CoroutineOperation(completedHandler);
    }

    public CoroutineProcessor(Func<CoroutineOperation, IEnumerable<INotifyCompleted>> coroutine, Action<CoroutineOperation> completedHandler = null) {
      _coroutineWithOp = coroutine;
      CoroutineOperation = new CoroutineOperation(completedHandler);
    }

    /// <summary>
    /// Errors thrown while getting the enumerator complete the operation with that error, and
    /// Process never runs. Errors inside an iterator body surface later, at MoveNext.
    /// </summary>
    public void Start() {
      try {
        Enumerator = Coroutine().GetEnumerator();
      } catch (Exception ex) {
        CoroutineOperation.OnError(ex);
        return;
      }
      Process();
    }

    public CoroutineOperation CoroutineOperation { get; private set; }
    protected IEnumerator<INotifyCompleted> Enumerator { get; private set; }

    /// <summary>
    /// Exactly one of the two delegates is set, depending on which constructor was used.
    /// </summary>
    private IEnumerable<INotifyCompleted> Coroutine() {
      if (_coroutineWithOp != null) {
        return _coroutineWithOp(CoroutineOperation);
      } else {
        return _coroutineWithoutOp();
      }
    }

    protected abstract void Process();

  }


}
