using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace FensaFen.EntityModel {

  /// <summary>
  /// AllowMultiple lets several role sets be declared on one class or method, each evaluated on its
  /// own.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
  public class ClientQueryPermissionsAttribute : Attribute {
    /// <summary>
    /// With no roles the permissions apply to every principal, and AuthorizeRolesMode stays at its
    /// default value.
    /// </summary>
    public ClientQueryPermissionsAttribute(ClientQueryPermissions permissions) {
      Permissions = permissions;
      Roles = new List<string>();
    }

    /// <summary>
    /// Identify roles that restrict the nominal ClientQueryPermissions value 
    /// </summary>
    /// <param name="permissions"></param>
    /// <param name="roles"></param>
    public ClientQueryPermissionsAttribute(ClientQueryPermissions permissions, params string[] roles) {
      // Roles are required in this overload; null throws ArgumentNullException and an empty array
      // throws ArgumentException.
      Permissions = permissions;
      if (roles == null) {
        throw new ArgumentNullException("roles");
      }
      if (roles.Length == 0) {
        throw new ArgumentException("Roles not specified");
      }
      AuthorizeRolesMode = FensaFen.EntityModel.AuthorizeRolesMode.Any;
      Roles = roles.ToList();
    }

    public ClientQueryPermissionsAttribute(ClientQueryPermissions permissions, AuthorizeRolesMode authorizeRolesMode, params string[] roles) {
      Permissions = permissions;
      if (roles == null) {
        throw new ArgumentNullException("roles");
      }
      if (roles.Length == 0) {
        throw new ArgumentException("Roles not specified");
      }
      AuthorizeRolesMode = authorizeRolesMode;
      Roles = roles.ToList();
    }

    public ClientQueryPermissions Permissions { get; private set; }

    /// <summary>
    /// Determines the mode to use for authorizing roles
    /// </summary>
    public AuthorizeRolesMode AuthorizeRolesMode { get; private set; }

    /// <summary>
    /// Identify roles that restrict the nominal ClientQueryPermissions value 
    /// </summary>
    public List<string> Roles { get; private set; }


    /// <summary>
    /// Computes the real ClientQueryPermisssion value for the ClientQueryAttribute instance
    /// when tested for the specified principal.
    /// Вычисляем наиболее подходящее значения для атрибута ClientQueryAttribute при проверки их для настоящего designated principal
    /// </summary>
    /// <param name="principal"></param>
    /// <returns></returns>
    public ClientQueryPermissions GetClientQueryPermissions(IPrincipal principal) {
      // A principal failing the role test gets Minimal rather than the declared permissions.
      // Example: roles "A","B" in All mode with a principal only in "A" yields Minimal.
      if (Roles.Any()) {
        if (AuthorizeRolesMode == AuthorizeRolesMode.All) {
          if (!Roles.All(role => principal.IsInRole(role))) {
            return ClientQueryPermissions.Minimal;
          }
        } else {
          if (!Roles.Any(role => principal.IsInRole(role))) {
            return ClientQueryPermissions.Minimal;
          }
        }
      }      
      return Permissions;
    }

    /// <summary>
    /// Check whether the specified principal has permission
    /// to pass the specified EntityManager.Permissions test for the target query.
    /// </summary>
    /// <param name="neededPermission">EntityManager.Permissions to evaluate as allow or deny</param>
    /// <param name="principal"></param>
    /// <returns>true only if neededPermission is a subset of this.Permissions and allowed by Roles; otherwise, false</returns>
    public bool Authorize(ClientQueryPermissions neededPermission, IPrincipal principal) {
      // Roles gate first; a principal failing them is denied regardless of permissions.
      if (Roles.Any()) {
        if (AuthorizeRolesMode == AuthorizeRolesMode.All) {
          if (!Roles.All(role => principal.IsInRole(role))) {
            return false;
          }
        } else {
          if (!Roles.Any(role => principal.IsInRole(role))) {
            return false;
          }
        }
      }
      // Test against core value alone.
      var isAuthorized = (neededPermission & Permissions).Equals(neededPermission);
      return isAuthorized;
    }
  }    
}
