/*
 * Registers an action that receives an INotifyCompletedArgs on completion.
 */
using System;

namespace FensaFen.EntityModel {

  public interface INotifyCompleted {

    void WhenCompleted(Action<INotifyCompletedArgs> completedAction);
  }
}
