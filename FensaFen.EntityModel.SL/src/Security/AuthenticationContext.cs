using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace FensaFen.EntityModel.Security {
  /// <summary>
  /// Authentication context
  /// </summary>
  /// <seealso cref="FensaFen.EntityModel.Security.IAuthenticationContext" />
  public class AuthenticationContext : IAuthenticationContext {
    /// <summary>
    /// Constructor
    /// </summary>
    public AuthenticationContext(Guid sessionKey, IPrincipal principal, Dictionary<string, object> extendedPropertyMap) {
      // The context is logged in exactly when Principal is non-null; SessionKey plays no part in
      // LoginState.
      SessionKey = sessionKey;
      Principal = principal;
      // A null map is replaced by an empty one, so callers can look up keys without a null check.
      ExtendedPropertyMap = extendedPropertyMap ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// Gets the session key.
    /// </summary>
    /// <value>
    /// The session key.
    /// </value>
    public Guid SessionKey { get; private set; }

    /// <summary>
    /// Gets the principal.
    /// </summary>
    /// <value>
    /// The principal.
    /// </value>
    public IPrincipal Principal { get; private set; }

    /// <summary>
    /// Gets the login state.
    /// </summary>
    /// <value>
    /// The login state.
    /// </value>
    public LoginState LoginState {
      get {
        return Principal == null ? LoginState.LoggedOutMustLoginExplicitly : LoginState.LoggedIn; 
      }
    }
    /// <summary>
    /// Gets the extended property map.
    /// </summary>
    /// <value>
    /// The extended property map.
    /// </value>
    public IDictionary<String, Object> ExtendedPropertyMap { get; private set; }

    /// <summary>
    /// Logout clears the session in place, so every holder of this context sees it logged out.
    /// </summary>
    internal void Clear() {
      Principal = null;
      SessionKey = Guid.Empty;
      // The map is replaced with a new empty one, which also drops the stored login options.
      ExtendedPropertyMap = new Dictionary<string, object>();
    }
  }
}
