using System;
using System.Security.Principal;

namespace FensaFen.Core.DomainServices {
  /// <summary>
  /// Base attribute class that an be used to decorate a <see cref="IDomainService"/>, or a domain service method.
  /// This attribute is also the base attribute for the <see cref="RequiresAuthenticationAttribute"/> and <see cref="RequiresRolesAttribute"/>.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public abstract class AuthorizationAttribute : Attribute {
    /// <summary>
    /// Default constructor.
    /// </summary>
    protected AuthorizationAttribute() {}
    /// <summary>
    /// Applies authorization for the current attribute type.
    /// </summary>
    /// <param name="principal"></param>
    /// <returns></returns>
    public abstract bool Authorize(IPrincipal principal);
  }
}
