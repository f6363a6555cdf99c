/*
 * Turns the AuthorizationAttribute instances on a type or method, inherited ones included, into
 * reusable check delegates. With no attributes the delegate does nothing; otherwise it throws
 * UnauthorizedAccessException at the first attribute that rejects the principal.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

namespace FensaFen.Core.DomainServices {
  internal static class AuthorizationHelperFns {
    public static Action<IPrincipal> GetAuthorizeType(Type type) {

      var attrs = type.GetCustomAttributes(typeof(AuthorizationAttribute), true).Cast<AuthorizationAttribute>();
      if (attrs.Count() == 0) {
        return principal => {};
      }

      return principal => {
        foreach (var attr in attrs) {
          if (!attr.Authorize(principal)) {
            throw new UnauthorizedAccessException("User is not authorized for this type");
          }
        }
      };
    }

    public static Action<IPrincipal> GetAuthorizeFunction(MethodInfo method) {
      // Method attributes are checked before those of the type the MethodInfo was obtained
      // through, and both levels must pass.
      var attrs = method.GetCustomAttributes(typeof(AuthorizationAttribute), true)
        .Concat(method.ReflectedType.GetCustomAttributes(typeof(AuthorizationAttribute), true))
        .Cast<AuthorizationAttribute>();

      if (attrs.Count() == 0) {
        return principal => {};
      }

      return principal => {
        foreach (var attr in attrs) {
          if (!attr.Authorize(principal)) {
            throw new UnauthorizedAccessException("User is not authorized for this method");
          }
        }
      };
    }
  }
}
