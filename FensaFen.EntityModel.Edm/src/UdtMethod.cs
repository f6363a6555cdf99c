using System;
using System.Reflection;
using System.Security.Principal;
using FensaFen.Core.DomainServices;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// Base for every client-callable server method. It pairs the MethodInfo with an authorization
  /// check that is computed once, when the method is wrapped.
  /// </summary>
  internal class UdtMethod {
    public UdtMethod(MethodInfo method) {
      Method = method;
      // The authorize function is built in the constructor, so per-call execution only invokes the
      // delegate.
      CheckAuthorization = AuthorizationHelperFns.GetAuthorizeFunction(method);
    }
    public MethodInfo Method { get; private set; }
    /// <summary>
    /// Uses the pre-computed security information for this <see cref="UdtMethod"/> to determine 
    /// whether the specified <see cref="IPrincipal"/> is authorized to call it. If <see cref="IPrincipal"/>
    /// user is not authorized, throws a <see cref="System.Security.SecurityException"/>.
    /// </summary>
    /// <param name="principal">The user principal to use in the security check.</param>
    public Action<IPrincipal> CheckAuthorization { get; private set; }
  }
}
