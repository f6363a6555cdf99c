/*
 * Base for class-level attributes that decide whether a principal may perform an operation, either
 * by a fixed allow/deny flag or by role membership. Authorize consults the roles when any are set
 * and otherwise falls back to the flag.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Security;
using System.Security.Principal;


namespace FensaFen.EntityModel {
  public abstract class OperationAuthorizationAttribute : Attribute {
    // Attribute takes a bool with need to access, or a list of roles
    protected OperationAuthorizationAttribute(bool allowAccess) {
      this.AllowAccess = allowAccess;
      // An empty role list makes Authorize rely on AllowAccess alone.
      this.Roles = new ReadOnlyCollection<string>(new List<string>());
    }

    /// <summary>
    /// Role lists must be non-null and non-empty, and the mode defaults to Any. AllowAccess stays
    /// false, but it is not consulted while roles are present.
    /// </summary>
    protected OperationAuthorizationAttribute(params string[] roles) {
      if (roles == null) throw new ArgumentNullException("roles");
      if (roles.Length == 0) throw new ArgumentException("Roles not specified");

      this.AuthorizeRolesMode = AuthorizeRolesMode.Any;
      this.Roles = new ReadOnlyCollection<string>(roles);
    }
    protected OperationAuthorizationAttribute(AuthorizeRolesMode authorizeRolesMode, params string[] roles) {
      if (roles == null)
        throw new ArgumentNullException("roles");
      if (roles.Length == 0)
        throw new ArgumentException("Roles not specified");

      this.AuthorizeRolesMode = authorizeRolesMode;
      this.Roles = new ReadOnlyCollection<string>(roles);
    }

    // attribute stores the values
    public bool AllowAccess { get; private set; }
    public AuthorizeRolesMode AuthorizeRolesMode {get; private set;}
    public ReadOnlyCollection<string> Roles { get; private set; }

    // do the authorization here.  Without roles in the role list, access is granted if allowAccess = true.
    public bool Authorize(IPrincipal principal) {
      // Example: roles {"Admin","Sales"} with mode All require both roles, while with Any one
      // suffices. The principal is dereferenced only in this branch.
      if (this.Roles.Any()) {
        if (this.AuthorizeRolesMode == AuthorizeRolesMode.All) {
          return this.Roles.All(role=>principal.IsInRole(role));
        } else {
          return this.Roles.Any(role=>principal.IsInRole(role));
        }
      } else {
        if (this.AllowAccess) {
          return true;
        } else {
          return false;
        }
      }
    }
  }
}
