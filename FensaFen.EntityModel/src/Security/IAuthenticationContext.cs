using System;
using System.Collections.Generic;
using System.Security.Principal;


namespace FensaFen.EntityModel.Security {


  /// <summary>
  /// Provides the context for authentication.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Once an <see cref="IAuthenticationContext"/> has been linked to
  /// an <see cref="EntityServerProxy"/>, proper authentication is possible.  
  /// </para>
  /// </remarks>
  public interface IAuthenticationContext {
    /// <summary>
    /// The unique sessionKey.
    /// </summary>
    Guid SessionKey { get; }
    /// <summary>
    /// The unique IPrincipal representing the currently logged in user.
    /// </summary>
    IPrincipal Principal { get; }
    /// <summary>
    /// Describes the state of being currently logged into a specific EntityServerProxy.
    /// </summary>
    LoginState LoginState { get; }
    /// <summary>
    /// A dictionary used to store additional information.
    /// </summary>
    IDictionary<String, Object> ExtendedPropertyMap { get; }
  }
}
