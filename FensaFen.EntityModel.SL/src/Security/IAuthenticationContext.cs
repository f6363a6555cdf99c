using System;
using System.Collections.Generic;
using System.Security.Principal;
using FensaFen.EntityModel;

namespace FensaFen.EntityModel.Security {
  /// <summary>
  /// The login state maintained on the client that indicates whether a user be allowed to
  /// perform queries and updates without logging in again.
  /// </summary>
  public enum LoginState {

    /// <summary>
    /// The user believes they are logged in.  The exact meaning of this will depend on the 
    /// login state reported by server.
    /// </summary>
    LoggedIn = 1,

    /// <summary>
    /// The user has been logged out and must supply a username and password again.
    /// </summary>
    LoggedOutMustLoginExplicitly
  }

  /// <summary>
  /// Represents the minimal set of properties used in defining an authentication context.
  /// </summary>
  public interface IAuthenticationContext {
    /// <summary>
    /// The login state of the client.
    /// </summary>
    LoginState LoginState { get; }

    /// <summary>
    /// A key identifying the session uniquely on the server.
    /// </summary>
    Guid SessionKey { get; }

    /// <summary>
    /// The principal representing the user.
    /// </summary>
    IPrincipal Principal { get; }

    /// <summary>
    /// Map of name-value pairs for extended session properties
    /// </summary>
    IDictionary<string, Object> ExtendedPropertyMap { get; }
  }
}
