using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Custom attribute that allows Rpc to service operation methods.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class AllowRpcAttribute : Attribute { }

}
