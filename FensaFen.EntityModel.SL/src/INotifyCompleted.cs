/*
 * Lets callers register an action that receives the error, the cancelled flag and the
 * error-handled flag on completion.
 */
using System;

namespace FensaFen.EntityModel {
  public interface INotifyCompleted {
    void WhenCompleted(Action<INotifyCompletedArgs> completedAction);
  }

  public interface INotifyCompletedArgs {
    Exception Error { get; }
    Boolean Cancelled { get; }
    Boolean IsErrorHandled { get; set; }
  }
}
