using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Used to identify whether a particular entity class supports saving from the client
  /// Useful in preventing saves from defaulting to the client.  By default, entities save from the client.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class ClientCanSaveAttribute : OperationAuthorizationAttribute {

    /// <summary>
    /// Passing false denies client saves for every principal; true allows them.
    /// </summary>
    public ClientCanSaveAttribute(bool allowAccess) : base(allowAccess) {
    }

    public ClientCanSaveAttribute(params string[] roles) : base(roles) {
    }

    /// <summary>
    /// Mode All requires the principal to hold every listed role.
    /// </summary>
    public ClientCanSaveAttribute(AuthorizeRolesMode mode, params string[] roles) : base(mode, roles) {
    }
  }
}
