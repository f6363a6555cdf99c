/*
 * Wraps a void method whose name starts with Insert, Add or Create and that takes exactly one
 * class-typed parameter. It runs that method on an instance supplied by the caller, after checking
 * authorization for the current thread principal.
 */
using System;
using System.Reflection;
using System.Threading;

namespace FensaFen.EntityModel.Edm {
  internal class UdtInsertMethod : UdtSaveMethod {

    public static string[] InsertPrefixes = { "Insert", "Add", "Create" };

    public override string[] Prefixes {
      get { return InsertPrefixes; }
    }

    public static bool IsInsertMethod(MethodInfo method) {
      if (!IsSaveMethod(method, InsertPrefixes)) return false;
      // For example, void AddOrder(Order o) qualifies, but AddOrder(int id) fails because int is
      // not a class, and AddOrder() fails for lack of a parameter.
      return (GetSingleParameterType(method) != null) ;
    }

    public UdtInsertMethod(MethodInfo method) : base(method) { }

    public void Execute(object instance, object entity) {
      CheckAuthorization(Thread.CurrentPrincipal);
      ExecuteAction(instance, new [] { entity });
    }

    public override Type GetSaveType() {
      return GetSingleParameterType(Method);
    }
    


  }
}
