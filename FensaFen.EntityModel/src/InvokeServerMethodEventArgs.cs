/*
 * Event arguments for an asynchronous server method call, carrying the target type and method
 * names, the caller's arguments and the call's result.
 */
using FensaFen.Core;

namespace FensaFen.EntityModel {
  public class InvokeServerMethodEventArgs : AsyncEventArgs<object> {

    private object _result;

    public InvokeServerMethodEventArgs(string typeName, string methodName, object userState, 
      params object[] args) : base(userState) {
      TypeName = typeName;
      MethodName = methodName;
      UserArguments = args;
    }

    /// <summary>
    /// This constructor leaves TypeName, MethodName and UserArguments null.
    /// </summary>
    internal InvokeServerMethodEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }

    public string TypeName { get; private set; }

    public string MethodName { get; private set; }

    public object[] UserArguments { get; private set; }

    public object Result {
      // Reading Result after a failed call rethrows the stored error instead of returning a value.
      get {
        // Rethrow any async exceptions here
        if (HasError) throw Error;
        return _result;
      }
      internal set {
        _result = value;
      }
    }

  }
}
