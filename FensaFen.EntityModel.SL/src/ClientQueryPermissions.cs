using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
namespace FensaFen.EntityModel {
  /// <summary>
  /// Dictates what the client query operations are allowed to do, such as get metadata or do expand queries.
  /// </summary>
  [Flags]
  public enum ClientQueryPermissions {
    /// <summary>
    /// The only thing the client can do is query (minimal client metadata is also returned).
    /// </summary>
    Minimal = 0,

    /// <summary>
    /// User is allowed to do query operations that include expand.
    /// </summary>
    AllowExpand = 1,

    /// <summary>
    /// User is allowed to get the database metadata, if available.
    /// </summary>
    AllowMetadata = 2,

    /// <summary>
    /// Allow anonymous users access to security permissions.
    /// Use this flag if you have no security set up on your application, since otherwise the user
    /// will be anonymous and unable to retrieve metadata.
    /// </summary>
    AllowAnonymous = 4,

    /// <summary>
    /// Allows the client to return an unmanaged collection of entities.
    /// </summary>
    AllowUnmanagedResults = 8,

    /// <summary>
    /// A combination of all permissions.
    /// </summary>
    All = 15
  }

  /// <summary>
  /// Roles authorization mode.
  /// </summary>
  public enum AuthorizeRolesMode {
    /// <summary>Any of the assigned roles matches with the assigned role of of the role of principal.</summary>
    Any,
    /// <summary>All of the assigned roles matches with the assigned role of of the role of principal.</summary>
    All
  }

  /// <summary>
  /// Attribute class dictating what the client query operations are allowed to do, such as get metadata or do expand queries.
  /// </summary>
  /// <remarks>
  /// This attribute can be used on EntityManager class level and on each individual IQueryable.
  /// </remarks>
  [AttributeUsage(
      AttributeTargets.Class | AttributeTargets.Method,
      AllowMultiple = true)]
  public class ClientQueryPermissionsAttribute : Attribute {
    /// <summary>
    /// Create a new instance of the ClientQueryPermissions attribute.
    /// </summary>
    /// <param name="permissions">The permissions that must be granted to retrieve or execute against this entity.</param>
    /// <remarks>When no permissions are added to this attribute - all users regardless of their roles will have the specified rights.</remarks>
    public ClientQueryPermissionsAttribute(ClientQueryPermissions permissions) {
      // With no roles, GetClientQueryPermissions and Authorize skip role matching, so every
      // principal, including an anonymous one, gets these permissions.
      Permissions = permissions;
      // An empty list, never null, so the Roles.Any() checks below can run without a null test.
      Roles = new List<string>();
    }

    /// <summary>
    /// Create a new instance of the ClientQueryPermissions attribute that will only be enabled for a user with a matchin role, default AuthorizeRolesMode.Any will be used.
    /// </summary>
    /// <param name="permissions">The permissions that must be granted to retrieve or execute against this entity.</param>
    /// <param name="roles">Roles, at least one is required.</param>
    public ClientQueryPermissionsAttribute(ClientQueryPermissions permissions, params string[] roles) {
      // Permissions is assigned before the role checks, but a throw still discards the attribute,
      // so the order has no visible effect.
      Permissions = permissions;
      if (roles == null) {
        throw new ArgumentNullException("roles");
      }
      // An empty roles array would make the attribute apply to everyone, which the roles overloads
      // refuse.
      if (roles.Length == 0) {
        throw new ArgumentException("Roles not specified");
      }

      // This overload matches if the principal is in any one of the roles.
      AuthorizeRolesMode = AuthorizeRolesMode.Any;
      // The roles array is copied into a new list, so later changes to the caller's array do not
      // affect this attribute.
      Roles = roles.ToList();
    }

    /// <summary>
    /// Create a new instance of the ClientQueryPermissions attribute that will only be enabled for a user with a matchin role.
    /// </summary>
    /// <param name="permissions">The permissions that must be granted to retrieve or execute against this entity.</param>
    /// <param name="authorizeRolesMode">The method used to match roles against the Principal user.</param>
    /// <param name="roles">Roles, at least one is required.</param>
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

    /// <summary>
    /// The maximum permissions.
    /// </summary>
    public ClientQueryPermissions Permissions { get; private set; }

    /// <summary>
    /// The role matching mode.
    /// </summary>
    public AuthorizeRolesMode AuthorizeRolesMode { get; private set; }

    /// <summary>
    /// The roles assigned to these permissions.
    /// </summary>
    public List<string> Roles { get; private set; }

    /// <summary>
    /// Gets the permissions for the Principal.
    /// </summary>
    /// <param name="principal">The principal.</param>
    /// <returns>Permissions, eventually reduced to minimum if the user was not matching the role.</returns>
    public ClientQueryPermissions GetClientQueryPermissions(IPrincipal principal) {
      // Role matching only happens when roles were given. The principal must not be null here,
      // because IsInRole is called on it.
      if (Roles.Any()) {
        if (AuthorizeRolesMode == AuthorizeRolesMode.All) {
          // All needs to apply;        
          if (!Roles.All(role => principal.IsInRole(role))) {
            // A failed role match gives Minimal (0), not an exception. Callers cannot tell this
            // apart from an attribute granted Minimal on purpose.
            return ClientQueryPermissions.Minimal;
          }
        } else {
          // Any role needs to apply;        
          if (!Roles.Any(role => principal.IsInRole(role))) {
            return ClientQueryPermissions.Minimal;
          }
        }
      }

      // A matching principal gets the full configured flags, for example AllowExpand |
      // AllowMetadata = 3.
      return Permissions;
    }

    /// <summary>
    /// Checks if the user has the required permissions.
    /// </summary>
    /// <param name="neededPermission">The permission to be checked against.</param>
    /// <param name="principal">The principal.</param>
    /// <returns>True/false for authorizing.</returns>
    public bool Authorize(ClientQueryPermissions neededPermission, IPrincipal principal) {
      // The role rules match GetClientQueryPermissions, so both methods agree on which principals
      // qualify.
      if (Roles.Any()) {
        if (AuthorizeRolesMode == AuthorizeRolesMode.All) {
          // All needs to apply;        
          if (!Roles.All(role => principal.IsInRole(role))) {
            return false;
          }
        } else {
          // Any role needs to apply;        
          if (!Roles.Any(role => principal.IsInRole(role))) {
            return false;
          }
        }
      }

      // Every requested bit must be granted. Example: Permissions = 3 and needed = AllowExpand (1)
      // gives 1 & 3 = 1, which is true. Needed = 5 gives 5 & 3 = 1, which is not 5, so it is
      // false. Needed = Minimal (0) is always true once the roles match.
      return (neededPermission & Permissions) == neededPermission;
    }
  }
}
