/*
 * Recognizes query methods and runs them. A method qualifies when it returns an IEnumerable with
 * an element type and either starts with a query prefix or carries QueryAttribute. Its
 * MethodSignature, with the prefix stripped from the name, is the key UdtMethodMap uses to find
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using FensaFen.Core;
using FensaFen.Core.Reflection;
using FensaFen.Core.DomainServices;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// Represents a method that queries the data source. It has knowledge about the method's
  /// query semantics and expected parameters.
  /// </summary>
  internal class UdtQueryMethod : UdtMethod {

    public static string[] QueryPrefixes = { "Get", "Fetch", "Find", "Query", "Retrieve", "Select" };

    public static bool IsQueryMethod( MethodInfo method) {
      if (!IsIEnumerableT(method.ReturnType)) return false;
      // StartsWith matches any name that begins with these letters, not only a whole word.
      if (QueryPrefixes.Any(s => method.Name.StartsWith(s))) return true;
      if (method.GetCustomAttributes(typeof(QueryAttribute), true).Any()) return true;
      return false;
    }

    public UdtQueryMethod(MethodInfo method) : base(method) {
      MethodSignature = GetMethodSignature(method);
      InstanceCtor = MemberInfoFns.BuildCreateInstance(Method.ReflectedType);
    }

    public MethodSignature MethodSignature { get; private set; }

    public Func<object> InstanceCtor { get; private set; }
    
    public IQueryable Execute(IEnumerable<object> args) {
      CheckAuthorization(Thread.CurrentPrincipal);
      // A new instance of the declaring type is created for every call.
      var instance = InstanceCtor();
      var result = Method.Invoke(instance, args.ToArray());
      IQueryable q = result as IQueryable;
      if (q != null) return q;
      // A result that is only an IEnumerable is wrapped with AsQueryable, so callers get an
      // IQueryable either way.
      q = (result as IEnumerable).AsQueryable();
      return q;
    }

    private MethodSignature GetMethodSignature(MethodInfo method) {
      var queryAttribute = method.GetCustomAttributes(typeof(QueryAttribute), true).FirstOrDefault() as QueryAttribute;
      if (queryAttribute != null && queryAttribute.PreserveName) {
        return new MethodSignature(method);
      }
      var prefix = QueryPrefixes.FirstOrDefault(s => method.Name.StartsWith(s));
      if (prefix != null) {
        // For example, GetCustomers becomes Customers, so a request for Customers finds it;
        // QueryAttribute with PreserveName keeps the full name instead.
        return new MethodSignature(method, method.Name.Substring(prefix.Length));
      } else {
        return new MethodSignature(method);
      }
    }


    private static bool IsIEnumerableT(Type t) {
      return (typeof(IEnumerable).IsAssignableFrom(t)) && TypeFns.GetElementType(t) != null;
    }

  }
}
