using System;
using System.Security.Principal;

namespace FensaFen.Core.DomainServices {
  /// <summary>
  /// Attribute class indicating that authentication is required to invoke part
  /// of a domain service interface method or type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class RequiresAuthenticationAttribute : AuthorizationAttribute {
    /// <summary>
    /// Checks whether the user principal is authenticated.
    /// </summary>
    /// <param name="principal">The user principal to check.</param>
    /// <returns>
    /// true if the user principal is authenticated. false if the principal is not authenticated or
    /// if the principal has not been set.
    /// </returns>
    public override bool Authorize(IPrincipal principal) {
      // A null principal throws, while a principal with no identity simply fails authorization.
      if (principal == null) {
        throw new ArgumentNullException("principal");
      }
      if (principal.Identity == null) {
        return false;
      }
      return principal.Identity.IsAuthenticated;
    }
  }

}
