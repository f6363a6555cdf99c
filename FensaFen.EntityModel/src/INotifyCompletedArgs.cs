/*
 * Reports an error and cancellation; IsErrorHandled is the only settable member.
 */
using System;

namespace FensaFen.EntityModel {

  public interface INotifyCompletedArgs {

    Exception Error { get; }

    bool Cancelled { get; }

    bool IsErrorHandled { get; set; }
  }
}
