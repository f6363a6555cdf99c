using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Attribute to indicate whether a whole EntityType is queryable by the client.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class ClientCanQueryAttribute : OperationAuthorizationAttribute {
    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="allowAccess">Whether to allow the client to query this entity.</param>
    public ClientCanQueryAttribute(bool allowAccess)
      : base(allowAccess) {
    }
    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="roles">The client must be in one or more of these roles to be allowed to query this entity.</param>

    public ClientCanQueryAttribute(params string[] roles)
      : base(roles) {
    }
    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="mode">Indicates if the client must be in ane or all of the specified roles to be allowed to query this entity.</param>
    /// <param name="roles">The roles in which the client must be a member to attempt this operation.</param>
    public ClientCanQueryAttribute(AuthorizeRolesMode mode, params string[] roles)
      : base(mode, roles) {
    }
  }
}
