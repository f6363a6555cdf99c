/*
 * Wraps a void method whose name starts with Delete or Remove and that takes exactly one
 * class-typed parameter. It runs that method on an instance supplied by the caller, after checking
 * authorization for the current thread principal.
 */
using System;
using System.Reflection;
using System.Threading;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  internal class UdtDeleteMethod : UdtSaveMethod {

    public static string[] DeletePrefixes = { "Delete", "Remove" };

    public override string[] Prefixes {
      get { return DeletePrefixes; }
    }

    public UdtDeleteMethod(MethodInfo method) : base(method) { }

    public static bool IsDeleteMethod(MethodInfo method) {
      if (!IsSaveMethod(method, DeletePrefixes)) return false;
      return (GetSingleParameterType(method) != null);
    }

    public void Execute(object instance, object entity) {
      CheckAuthorization(Thread.CurrentPrincipal);
      // The entity becomes the only element of the argument array, matching the single parameter
      // that IsDeleteMethod required.
      ExecuteAction(instance, new[] { entity });
    }

    public override Type GetSaveType() {
      return GetSingleParameterType(Method);
    }

  }
}
