/*
 * Base for attributes that decide whether an operation is allowed for a principal, either by a
 * fixed yes or no or by role membership. The bool constructor leaves Roles empty, so Authorize
 * returns AllowAccess. The role constructors require at least one role, so Authorize decides by
 * roles and never consults AllowAccess.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Linq;

namespace FensaFen.EntityModel {
  public abstract class OperationAuthorizationAttribute : Attribute {
    protected OperationAuthorizationAttribute(bool allowAccess) {
      AllowAccess = allowAccess;
      Roles = new ReadOnlyCollection<string>(new String[] {});
    }

    /// <summary>
    /// A null or empty role list throws. Without this check, an empty list would leave Authorize
    /// falling back to AllowAccess, which is false here.
    /// </summary>
    protected OperationAuthorizationAttribute(params string[] roles) {
      if (roles == null) {
        throw new ArgumentNullException("roles");
      }

      if (roles.Length == 0) {
        throw new ArgumentException("Roles not specified");
      }

      AuthorizeRolesMode = AuthorizeRolesMode.Any;
      Roles = new ReadOnlyCollection<string>(roles);
    }

    protected OperationAuthorizationAttribute(AuthorizeRolesMode authorizeRolesMode, params string[] roles) {
      if (roles == null) {
        throw new ArgumentNullException("roles");
      }

      if (roles.Length == 0) {
        throw new ArgumentException("Roles not specified");
      }

      AuthorizeRolesMode = authorizeRolesMode;
      Roles = new ReadOnlyCollection<string>(roles);
    }

    public bool AllowAccess {
      get;
      private set;
    }

    public AuthorizeRolesMode AuthorizeRolesMode {
      get;
      private set;
    }

    public ReadOnlyCollection<string> Roles {
      get;
      private set;
    }

    /// <summary>
    /// Example: roles ["Admin","Sales"] and a principal in Admin only. Mode All returns false,
    /// because Sales is missing; mode Any returns true.
    /// </summary>
    public virtual bool Authorize(IPrincipal principal) {
      if (Roles.Any()) {
        if (AuthorizeRolesMode == AuthorizeRolesMode.All) {
          return Roles.All(role => principal.IsInRole(role));
        } else {
          return Roles.Any(role => principal.IsInRole(role));
        }
      }
      return AllowAccess;
    }

  }
}
