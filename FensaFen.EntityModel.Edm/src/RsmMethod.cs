using System;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Threading;
using FensaFen.Core;
using FensaFen.Core.DomainServices;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  internal class RsmMethod : UdtMethod {
    
    /// <summary>
    /// A remote server method must be exactly (IPrincipal, EntityManager, object[]). Methods with
    /// other parameters are not found by FindMethod.
    /// </summary>
    private static Type[] ServerMethodSignature = {
      typeof(IPrincipal),
      typeof(EntityManager),
      typeof(object[])
    };
    
    /// <summary>
    /// Create a <see cref="RsmMethod"/> instance for the method of the specified type.
    /// </summary>
    /// <param name="typeName">The Type in which to look for the specified method. This should be the fully qualified name.</param>
    /// <param name="methodName">The name of the method.</param>
    /// <exception cref="ArgumentException">If the method is not found.</exception>
    /// <exception cref="SecurityException">If the specified method is not marked with a <see cref="AllowRpcAttribute"/>.</exception>
    public static RsmMethod Create(string typeName, string methodName) {
      // The type is looked up by name from the client request, so an unknown name raises an error
      // here before any method lookup.
      var type = ReflectionFns.GetLatestType(typeName, true, false);

      var method = FindMethod(type, methodName);
      // Only methods marked AllowRpc may be called remotely. Any other public method with the
      // right shape is rejected with a SecurityException.
      if (!IsRpcMethod(method)) {
        var msg = String.Format("{0}.{1} is not marked with either AllowRpcAttribute or DiscoverableMemberAttribute.",
          typeName, methodName);
        throw new SecurityException(msg);
      }

      TraceFns.WriteLine(String.Format("Found remote server method {0}.{1}", typeName, methodName));

      var rtype = method.ReturnType;
      // Return types that are not void, predefined or known service types only produce a warning.
      // Creation still succeeds, and failure may show up at serialization time.
      if (!(rtype.Name == "Void" || rtype.IsPredefinedType(true) || KnownTypeHelper.GetServiceKnownTypes(null).Contains(rtype))) {
        TraceFns.WriteLine(String.Format(
          "Warning:  The return type of '{0}' from the RSM method '{1}' may cause an exception when the method is called. " +
          "Be sure that the method's return type, and all parameter types, are serializable and marked as known types." +
          "  The types must also be defined on both client and server.", rtype.Name, methodName));
      }

      return new RsmMethod(method);
    }

    private static bool IsRpcMethod(MethodInfo method) {
      if (method.GetCustomAttributes(typeof(AllowRpcAttribute), true).Any()) return true;
      return false;
    }


    private RsmMethod(MethodInfo method) : base(method) { }

    public object Execute(params object[] args) {
      CheckAuthorization(Thread.CurrentPrincipal);
      // The null target means only static methods can be invoked. An instance method found by
      // FindMethod would throw a TargetException here.
      var r = Method.Invoke(null, args);
      return r;
    }


    protected string GetKey() {
      return BuildKey(Method.ReflectedType.FullName, Method.Name);
    }
    public static string BuildKey(string typeName, string methodName) {
      return String.Format("{0}.{1}", typeName, methodName);
    }
    private static MethodInfo FindMethod(Type type, string methodName) {
      // GetMethod with a type array matches public methods with exactly these parameter types.
      var method = type.GetMethod(methodName, ServerMethodSignature);
      if (method == null) {
        var msg = String.Format("Unable to locate public method: {0}.{1} ",
          type.Name, methodName);
        throw new ArgumentException(msg);
      }
      return method;
    }
  }
}
