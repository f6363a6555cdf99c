using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Principal;

namespace FensaFen.Core.DomainServices {
  /// <summary>
  /// Attribute class indicating that a role is required to invoke part
  /// of a domain service interface method or type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class RequiresRolesAttribute : AuthorizationAttribute {
    /// <summary>
    /// This constructor requires that invoking user is a member of the listed role.
    /// This constructor allows one role to be specified; use the other constructor
    /// to specify multiple roles.
    /// </summary>
    /// <param name="role">The required role</param>
    public RequiresRolesAttribute(string role) {
      // The single-role form rejects both null and empty names. The params form checks only the
      // array itself, not its elements.
      if (string.IsNullOrEmpty(role))
        throw new ArgumentNullException("role");
      List<string> roleList = new List<string>();
      roleList.Add(role);
      _roles = roleList.AsReadOnly();
    }

    /// <summary>
    /// This constructor requires that invoking user is a member of all of the listed roles.
    /// </summary>
    /// <param name="roles">The roles.</param>
    public RequiresRolesAttribute(params string[] roles) {
      if (roles == null) {
        throw new ArgumentNullException("roles");
      }

      if (roles.Length == 0) {
        throw new ArgumentException("Roles not specified");
      }
      _roles = new ReadOnlyCollection<string>(roles);
    }

    /// <summary>
    /// Authorizes the user
    /// </summary>
    /// <param name="principal">The user to authorize.</param>
    /// <returns>true if user is a member of every role specified in the roles list.</returns>
    public override bool Authorize(IPrincipal principal) {
      if (!principal.Identity.IsAuthenticated)
        return false;
      foreach (string role in _roles) {
        if (!principal.IsInRole(role))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Gets a readonly list of role names.
    /// </summary>
    public IEnumerable<string> Roles {
      get { return _roles; }
    }

    private readonly ReadOnlyCollection<string> _roles;
  }
}
