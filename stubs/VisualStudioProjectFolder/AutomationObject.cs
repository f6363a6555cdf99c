// Stand-in for the Visual Studio automation objects (EnvDTE): the base of every stand-in object.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio.ProjectFolder {
  /// <summary>
  /// Answers calls made through an EnvDTE interface with the public member of the same name on the derived
  /// class (a property getter answers "get_X"); any other member throws NotImplementedException.
  /// </summary>
  public abstract class AutomationObject : RealProxy, IRemotingTypeInfo {
    private readonly Type[] _interfaces;
    private object _proxy;

    protected AutomationObject(params Type[] interfaces) : base(interfaces[0]) {
      _interfaces = interfaces;
    }

    /// <summary>The object as callers see it: castable to each of the given interfaces.</summary>
    public object Proxy { get { return _proxy ?? (_proxy = GetTransparentProxy()); } }

    public T As<T>() { return (T)Proxy; }

    public static T Of<T>(object proxy) where T : AutomationObject {
      return proxy == null ? null : (T)RemotingServices.GetRealProxy(proxy);
    }

    string IRemotingTypeInfo.TypeName { get; set; }

    bool IRemotingTypeInfo.CanCastTo(Type fromType, object o) {
      return _interfaces.Any(i => fromType.IsAssignableFrom(i));
    }

    public override IMessage Invoke(IMessage msg) {
      var call = (IMethodCallMessage)msg;
      var name = call.MethodName;
      if (name == "GetType") return new ReturnMessage(GetProxiedType(), null, 0, call.LogicalCallContext, call);
      if (name == "Equals") return new ReturnMessage(ReferenceEquals(Proxy, call.Args[0]), null, 0, call.LogicalCallContext, call);
      if (name == "GetHashCode") return new ReturnMessage(GetHashCode(), null, 0, call.LogicalCallContext, call);
      var method = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == call.ArgCount);
      if (method == null) {
        return new ReturnMessage(new NotImplementedException("Stand-in " + GetType().Name + " has no " + name), call);
      }
      try {
        var result = method.Invoke(this, call.Args);
        var ao = result as AutomationObject;
        return new ReturnMessage(ao != null ? ao.Proxy : result, null, 0, call.LogicalCallContext, call);
      } catch (TargetInvocationException e) {
        return new ReturnMessage(e.InnerException, call);
      }
    }
  }
}
