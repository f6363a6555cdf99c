using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Used to identify whether a particular entity class supports querying from the client.
  /// Useful in preventing queries from defaulting to the client.  By default, entities query from the client.
  /// Setting this attribute to <c>false</c> prevents queries from being performed from the client.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class ClientCanQueryAttribute : OperationAuthorizationAttribute {

    /// <summary>
    /// Passing false denies client queries for every principal; true allows them.
    /// </summary>
    public ClientCanQueryAttribute(bool allowAccess): base(allowAccess) {
    }

    /// <summary>
    /// Authorizes the query if the principal is in any of the given roles.
    /// </summary>
    public ClientCanQueryAttribute(params string[] roles): base(roles) {
    }

    public ClientCanQueryAttribute(AuthorizeRolesMode mode, params string[] roles) : base(mode, roles) {
    }
  }
}
