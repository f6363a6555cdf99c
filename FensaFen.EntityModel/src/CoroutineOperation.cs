/*
 * An asynchronous operation that stands for a whole coroutine. The processors add each yielded
 * task to NotificationItems and call OnCompleted, OnError or OnCancelled to finish it. IsSerial,
 * set by the processor, decides whether finishing also cancels sibling tasks still running.
 * Completion copies any child's error and cancel state, raises the completion, and afterwards
 * rethrows an error that no handler marked as handled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  public class CoroutineOperation : BaseOperation<CoroutineCompletedEventArgs, CoroutineOperation> {
    /// <summary>
    /// Holds every yielded task in the order the processor received it; it is shared by
    /// Notifications, NotificationItems and the event args.
    /// </summary>
    internal List<INotifyCompleted> _notificationItems = new List<INotifyCompleted>();

    internal CoroutineOperation(Action<CoroutineOperation> completedAction = null)
      : base(completedAction, new CoroutineCompletedEventArgs()) {
    }

    /// <summary>
    /// Builds an operation that is finished from the start, as used by Coroutine.Return and
    /// Coroutine.Fail.
    /// </summary>
    internal CoroutineOperation(Object result, Exception error = null, bool isErrorHandled = false, bool cancelled = false)
      : base(null, new CoroutineCompletedEventArgs(result, error, isErrorHandled, cancelled)) {
      TypedEventArgs.IsCompleted = true;
      WasForcedExit = true;
    }

    public Object Result { get {
      return TypedEventArgs.Result;
    }

    internal set {
      TypedEventArgs.Result = value;
      } 
    }

    public ReadOnlyCollection<INotifyCompleted> Notifications { get {
      return _notificationItems.AsReadOnly();
      }
    }

    internal Boolean IsSerial { get; set; }

    /// <summary>
    /// Cancelling a finished operation does nothing; otherwise pending child operations are
    /// cancelled before this one completes as cancelled.
    /// </summary>
    protected override void CancelCore() {
      if (IsCompleted) return;
      CancelAllPending();
      OnCancelled();
    }

    private void CancelAllPending() {
      // Only children that are BaseOperation instances and neither completed nor cancelled are
      // cancelled; other INotifyCompleted items are left alone.
      var pending = NotificationItems.OfType<BaseOperation>().Where(op => !op.IsCompleted && !op.Cancelled);
      pending.ForEach(op => op.Cancel());
    }

    internal Boolean WasForcedExit { get; set; }

    internal void OnCancelled() {
      Cancelled = true;
      OnCompleted(null);
    }
    internal void OnError(Exception error) {
      Error = error;
      OnCompleted(null);
    }
    
    internal List<INotifyCompleted> NotificationItems { get {
        return _notificationItems;
      }
    }

    internal void OnCompleted(INotifyCompletedArgs notifyCompletedArgs) {
      // In parallel mode other tasks may still be running when one fails or is cancelled, so they
      // are cancelled here; in serial mode at most one task is outstanding.
      if (!IsSerial) CancelAllPending();
      SetAsyncArgs(notifyCompletedArgs);
      TypedEventArgs.IsCompleted = true;
      TypedEventArgs.NotificationItems = NotificationItems;
      ((IHasAsyncEventArgs)this).OnCompleted();
      // The error check runs after completion handlers, giving them a chance to set
      // IsErrorHandled; if none does, Error is thrown from this call, usually inside the child's
      // completion callback.
      HandleError(notifyCompletedArgs);
    }

    private void HandleError(INotifyCompletedArgs notifyCompletedArgs) {
      if (HasError) {
        if (IsErrorHandled) {
          // A handled error is marked handled on the child's args as well, so that the child does
          // not treat it as unhandled.
          if (notifyCompletedArgs != null) notifyCompletedArgs.IsErrorHandled = true;
        } else {
          throw Error;
        }
      }
    }

    private void SetAsyncArgs(INotifyCompletedArgs notifyCompletedArgs) {
      // Null means a normal finish, or that OnError or OnCancelled already set the state directly.
      if (notifyCompletedArgs == null) return;
      AsyncArgs.Error = notifyCompletedArgs.Error;
      AsyncArgs.IsErrorHandled = notifyCompletedArgs.IsErrorHandled;
      AsyncArgs.Cancelled = notifyCompletedArgs.Cancelled;
    }
  }
}
