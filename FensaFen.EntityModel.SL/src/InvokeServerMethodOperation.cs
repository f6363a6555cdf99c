using System;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  ///  Represents an asynchronous server method call on a <see cref="FensaFen.EntityModel.EntityServer" />
  /// </summary>
  public class InvokeServerMethodOperation : BaseOperation<InvokeServerMethodEventArgs, InvokeServerMethodOperation> {

    /// <summary>
    /// Args are passed through the params array unchanged to the event args.
    /// </summary>
    internal InvokeServerMethodOperation (string typeName, string methodName, object userState, Action<InvokeServerMethodOperation> callback,
      params object[] args) :
      this (callback, new InvokeServerMethodEventArgs(typeName, methodName, userState, args)) 
    { }

    /// <summary>
    /// Marked obsolete only to steer callers to the other constructor; it still lets tests supply
    /// prebuilt event args.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal InvokeServerMethodOperation (Action<InvokeServerMethodOperation> callback, InvokeServerMethodEventArgs args) :
      base (callback, args) {
    }

    /// <summary>
    ///   The result of calling the server method
    /// </summary>
    public object Result { get { return TypedEventArgs.Result; } } 
  }
}
