/*
 * Completion data for a CoroutineOperation: its result, the tasks it ran, and whether it ended
 * through a forced exit from Coroutine.Return or Coroutine.Fail.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FensaFen.EntityModel {
  public class CoroutineCompletedEventArgs : AsyncEventArgs {
    internal CoroutineCompletedEventArgs() : base (null, false, null) {
    }
    /// <summary>
    /// Used only for operations created already finished; setting WasForcedExit here is what makes
    /// the processors stop the enclosing coroutine.
    /// </summary>
    internal CoroutineCompletedEventArgs(Object result, Exception error, bool isErrorHandled, bool cancelled) : base(null, false, null) {
      Result = result;
      Error = error;
      IsErrorHandled = isErrorHandled;
      Cancelled = cancelled;
      WasForcedExit = true;
    }

    public Object Result { get; internal set; }
    public ReadOnlyCollection<INotifyCompleted> Notifications { get {
        return NotificationItems.AsReadOnly();
      }
    }
    /// <summary>
    /// Assigned by CoroutineOperation.OnCompleted to the operation's task list, which Notifications
    /// wraps.
    /// </summary>
    internal List<INotifyCompleted> NotificationItems { get; set; }
    internal Boolean WasForcedExit { get; set; }
  }
}
