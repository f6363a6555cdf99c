using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Represents an asynchronous workflow or operation.  Created when you invoke the 
  /// <see cref="EntityManager.Coroutine(Func{IEnumerable{INotifyCompleted}})" /> method.
  /// </summary>
  public class CoroutineOperation : BaseOperation<CoroutineCompletedEventArgs, CoroutineOperation> {

    #region Constructors

    internal CoroutineOperation(Action<CoroutineOperation> completedAction = null)
      : base(completedAction, new CoroutineCompletedEventArgs()) {
    }

    /// <summary>
    /// Builds an operation that is already complete and flagged as a forced exit. The processors
    /// check WasForcedExit on the completion args so that a yielded item of this kind ends the
    /// whole enclosing coroutine early.
    /// </summary>
    internal CoroutineOperation(object result, Exception error = null, bool isErrorHandled = false, bool cancelled = false)
      : base(null, new CoroutineCompletedEventArgs(result, error, isErrorHandled, cancelled)) {
      // Marks completion here because this instance is never run by a processor.
      TypedEventArgs.IsCompleted = true;
      WasForcedExit = true;
    }

    #endregion

    #region public Result property

    /// <summary>
    /// Holds the value returned from <see cref="EntityManager.ExitCoroutine(object)" />. 
    /// </summary>
    public object Result { get { return TypedEventArgs.Result; } internal set { TypedEventArgs.Result = value; } }

    #endregion

    internal List<INotifyCompleted> _notificationItems = new List<INotifyCompleted>();

    /// <summary>
    /// The list of <see cref="INotifyCompleted" />-derived operations that the coroutine will yield. The items in this
    /// list are added before they are yielded by the coroutine.
    /// </summary>
    public ReadOnlyCollection<INotifyCompleted> Notifications {
      get {
        return _notificationItems.AsReadOnly();
      }
    }

    #region Protected event methods

    /// <summary>
    /// Provides the logic for the <see cref="BaseOperation{TEventArgs, TOperation}.Cancel"/> method. Cancel all pending 
    /// operations, set the <see cref="INotifyCompleted.Cancelled"/> property to true, and then call <see cref="OnCompleted"/>
    /// to notify the completed delegate.
    /// </summary>
    /// <seealso cref="INotifyCompleted"/>
    /// <seealso cref="BaseOperation"/>
    /// <seealso cref="BaseOperation{TEventArgs, TOperation}"/>
    protected override void CancelCore() {
      if (IsCompleted) return;
      CancelAllPending();

      OnCancelled();
    }

    private void CancelAllPending() {
      // Only BaseOperation items can be cancelled, so other INotifyCompleted items are left alone.
      // Items that are already completed or already cancelled are skipped, so Cancel is never
      // called on them twice.
      var uncompletedItems = NotificationItems.OfType<BaseOperation>().Where(op => !op.IsCompleted && !op.Cancelled);
      uncompletedItems.ForEach(op => op.Cancel());
    }
    #endregion

    internal bool WasForcedExit {
      get;
      set;
    }

    /// <summary>
    /// Sets Cancelled before completing, so completed handlers and HandleError already see the
    /// cancelled state.
    /// </summary>
    internal void OnCancelled() {
      Cancelled = true;
      OnCompleted(null);
    }

    internal void OnError(Exception error) {
      Error = error;
      OnCompleted(null);
    }

    internal bool IsSerial {
      get;
      set;
    }

    internal List<INotifyCompleted> NotificationItems {
      get { return _notificationItems; }
    }

    /// <summary>
    /// Single completion path for success, error, cancel and forced exit; the completion args are
    /// null when nothing reported it.
    /// </summary>
    internal void OnCompleted(INotifyCompletedArgs notifyCompletedArgs) {
      // In parallel mode, one item ending the coroutine leaves its siblings still running, so they
      // are cancelled here. In serial mode the only pending item is the one now reporting, so
      // there is nothing to cancel.
      if (!IsSerial)
        CancelAllPending();

      // Copies the reporting item's error and cancel state before handlers run, so they see why
      // the coroutine ended.
      SetAsyncArgs(notifyCompletedArgs);

      TypedEventArgs.IsCompleted = true;
      TypedEventArgs.NotificationItems = NotificationItems;

      ((IHasAsyncEventArgs)this).OnCompleted();
      // Runs after the completed handlers, so they can set IsErrorHandled. An error left unhandled
      // is rethrown to the caller. A handled one is also marked handled on the child's args.
      HandleError(notifyCompletedArgs);
    }

    private void HandleError(INotifyCompletedArgs notifyCompletedArgs) {
      if (HasError) {
        if (IsErrorHandled) {
          if (notifyCompletedArgs != null) notifyCompletedArgs.IsErrorHandled = true;
        }
        else throw Error;
      }
    }

    private void SetAsyncArgs(INotifyCompletedArgs notifyCompletedArgs) {
      // Null args (normal completion or a self-raised error) leave the operation's own state
      // untouched.
      if (notifyCompletedArgs == null) return;

      AsyncArgs.Error = notifyCompletedArgs.Error;
      AsyncArgs.IsErrorHandled = notifyCompletedArgs.IsErrorHandled;
      AsyncArgs.Cancelled = notifyCompletedArgs.Cancelled;
    }
  }

  public class CoroutineCompletedEventArgs : AsyncEventArgs {

    internal CoroutineCompletedEventArgs() : base() { }

    /// <summary>
    /// Used only for forced exits; WasForcedExit on the args tells the processors to stop and take
    /// Result.
    /// </summary>
    internal CoroutineCompletedEventArgs(object result, Exception error, bool isErrorHandled, bool cancelled)
      : base() {

      Result = result;
      Error = error;
      IsErrorHandled = isErrorHandled;
      Cancelled = cancelled;
      WasForcedExit = true;
    }

    public object Result {
      get;
      internal set;
    }

    /// <summary>
    /// Throws if read before the operation has completed, because NotificationItems is assigned
    /// only in OnCompleted.
    /// </summary>
    public ReadOnlyCollection<INotifyCompleted> Notifications {
      get { return NotificationItems.AsReadOnly(); }
    }

    internal List<INotifyCompleted> NotificationItems {
      get;
      set;
    }

    internal bool WasForcedExit {
      get;
      set;
    }
  }
}
