namespace FensaFen.EntityModel {
  /// <summary>
  ///   Event args returned from an <see cref="FensaFen.EntityModel.InvokeServerMethodOperation" />
  /// </summary>
  public class InvokeServerMethodEventArgs : AsyncEventArgs<object> {

    /// <summary>
    /// Arguments are kept as given; a null params array stays null.
    /// </summary>
    public InvokeServerMethodEventArgs (string typeName, string methodName, object userState, params object[] args) :
      base (userState) {
      this.TypeName = typeName;
      this.MethodName = methodName;
      this.UserArguments = args;
    }

    /// <summary>
    /// Used when building the result from completed async work, so type, method and arguments stay
    /// unset.
    /// </summary>
    internal InvokeServerMethodEventArgs (AsyncEventArgs.AsyncWorkState workState, object userState) :
        base(workState, userState) {
    }

    /// <summary>
    ///   The name of the type containing the method
    /// </summary>
    public string TypeName { get; private set; }

    /// <summary>
    ///   The name of the method to call
    /// </summary>
    public string MethodName { get; private set; }

    /// <summary>
    ///   The user arguments that are passed to the method
    /// </summary>
    public object[] UserArguments { get; private set; }

    /// <summary>
    ///   The result of the server method call.
    /// </summary>
    public object Result {
      get {
        // Reading the result of a failed call rethrows the stored error instead of returning null.
        if (HasError) { throw this.Error; }
        return _result;
      }
      internal set {
        _result = value;
      }
    }

    private object _result;
  }
}
