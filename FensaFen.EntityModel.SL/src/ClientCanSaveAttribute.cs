using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Authorizes if an entity can be saved to the <see cref="FensaFen.EntityModel.EntityServer" />.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class ClientCanSaveAttribute : OperationAuthorizationAttribute {
    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="allowAccess">Whether to allow the client to save this entity.</param>
    public ClientCanSaveAttribute(bool allowAccess)
      : base(allowAccess) {
    }
    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="roles">The client must be in one or more of these roles to be allowed to save this entity.</param>
    public ClientCanSaveAttribute(params string[] roles)
      : base(roles) {
    }

    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="mode">Indicates if the client must be in ane or all of the specified roles to be allowed to save this entity.</param>
    /// <param name="roles">The roles in which the client must be a member to attempt this operation.</param>
    public ClientCanSaveAttribute(AuthorizeRolesMode mode, params string[] roles)
      : base(mode, roles) {
    }
  }
}
