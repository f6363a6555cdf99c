using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Marks a method that may be invoked through a remote procedure call.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class AllowRpcAttribute : Attribute {

    /// <summary>
    /// Has no parameters or state; the attribute only marks a method and can be applied to methods
    /// only.
    /// </summary>
    public AllowRpcAttribute() {
    }

  }

}
