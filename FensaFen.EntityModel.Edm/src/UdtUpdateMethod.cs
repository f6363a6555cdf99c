/*
 * Wraps a void method named with Update, Change or Modify that takes two non-out parameters of the
 * same class type. It runs that method with the current and original entity after an authorization
 * check.
 */
using System;
using System.Reflection;
using System.Threading;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  internal class UdtUpdateMethod : UdtSaveMethod {

    public static string[] UpdatePrefixes = { "Update", "Change", "Modify" };

    public override string[] Prefixes {
      get { return UpdatePrefixes; }
    }
    
    public UdtUpdateMethod(MethodInfo method) : base(method) { }

    public static bool IsUpdateMethod(MethodInfo method) {
      if (!IsSaveMethod(method, UpdatePrefixes)) return false;
      return (GetPairParameterType(method) != null);
    }

    public void Execute(object instance, object currentEntity, object originalEntity) {
      CheckAuthorization(Thread.CurrentPrincipal);
      // The current entity is passed first and the original second, so the wrapped method must
      // declare its parameters in that order.
      ExecuteAction(instance, new [] { currentEntity, originalEntity });
    }

    public override Type GetSaveType() {
      return GetPairParameterType(Method);
    }
  }
}
