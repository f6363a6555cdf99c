/*
 * Tracks an asynchronous call to a named server method. The type name, method name, user state and
 * arguments go into InvokeServerMethodEventArgs, and Result reads the returned value back from
 * those args.
 */
using System;

namespace FensaFen.EntityModel
{
  public class InvokeServerMethodOperation : BaseOperation<InvokeServerMethodEventArgs, InvokeServerMethodOperation>
  {
    internal InvokeServerMethodOperation(string typeName, string methodName, object userState, System.Action<InvokeServerMethodOperation> callback, params object[] args)
      :this(callback, new InvokeServerMethodEventArgs(typeName, methodName, userState,args))
    { 
    }

    [Obsolete("For Faking only, not obsolete")]
    internal InvokeServerMethodOperation(System.Action<InvokeServerMethodOperation> callback, InvokeServerMethodEventArgs args): base(callback, args) {
    }

    public object Result {
      get { return TypedEventArgs.Result; }
    }
  }
}
