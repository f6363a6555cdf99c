/*
 * Base class for the insert, update and delete wrappers. Each subclass supplies its name prefixes
 * and the entity type it saves. This class builds a factory for the declaring type and a compiled
 * call delegate, and holds the shared shape tests. Subclass Execute methods check authorization
 * and then call ExecuteAction with an instance and an argument array.
 */
using System;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  internal abstract class UdtSaveMethod : UdtMethod {

    public abstract string[] Prefixes { get; }

    public abstract Type GetSaveType();

    public UdtSaveMethod(MethodInfo method)
      : base(method) {
      InstanceCtor = MemberInfoFns.BuildCreateInstance(Method.ReflectedType);
      ExecuteAction = MemberInfoFns.BuildVoidMethodCall(method);
    }

    protected static bool IsSaveMethod(MethodInfo method, string[] prefixes) {
      // Requiring a void return keeps save methods apart from query methods, which must return an
      // IEnumerable.
      if ((typeof(void) != method.ReturnType)) return false;
      if (prefixes.Any(s => method.Name.StartsWith(s))) return true;
      return false;
    }

    public Func<object> InstanceCtor { get; private set; }
    protected Action<object, object[]> ExecuteAction { get; private set; }
    
    /// <summary>
    /// Returns null unless the method has exactly one parameter of class type. Zero parameters
    /// and more than one both yield null.
    /// </summary>
    protected static Type GetSingleParameterType(MethodInfo method) {
      var pis = method.GetParameters();
      var pi = pis.Length == 1 ? pis[0] : null;
      if (pi==null) return null;
      if ( ! pi.ParameterType.IsClass)  return null;
      return pi.ParameterType;
    }

    protected static Type GetPairParameterType(MethodInfo method) {
      var pis = method.GetParameters();
      if (pis.Length != 2) return null;
      if (pis.Any(p=> p.IsOut)) return null;
      // For example, UpdateOrder(Order current, Order original) yields Order, while mixed types or
      // an out parameter yield null.
      if ( ! pis[0].ParameterType.Equals(pis[1].ParameterType)) return null;
      if (!pis[0].ParameterType.IsClass) return null;
      return pis[0].ParameterType;
    }

    
  }
}
