using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace FensaFen.EntityModel.Security {

  /// <summary>
  /// Basic implementation of the <see cref="IAuthenticationContext"/> interface.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Instances of this class contain instance-specific authentication information about
  /// the <see cref="FensaFen.EntityModel.EntityServerProxy"/> to whom the login applies
  /// </para>
  /// </remarks>
  public class AuthenticationContext : IAuthenticationContext {
    /// <summary>
    /// Constructs an instance of an AuthenticationContext.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Normally, invoking this constructor will happen deep with the Authentication pipeline.
    /// </para>
    /// </remarks>
    /// <param name="sessionKey">The session key.</param>
    /// <param name="principal">The <see cref="System.Security.Principal.IPrincipal"/> created by the <see cref="IAuthenticationManager"/>.</param>
    /// <param name="extendedPropertyMap">The optional extended information that the <see cref="IAuthenticationManager"/> should be able to retrieve later.</param>
    public AuthenticationContext(Guid sessionKey, IPrincipal principal, Dictionary<string, object> extendedPropertyMap) {
      SessionKey = sessionKey;
      Principal = principal;
      // A null map is replaced by an empty one, so callers can look up keys without a null check.
      ExtendedPropertyMap = extendedPropertyMap ?? new Dictionary<string, object>();
    }
    /// <summary>
    /// The unique session identifier
    /// </summary>
    public Guid SessionKey { get; private set; }
    /// <summary>
    /// The <see cref="System.Security.Principal.IPrincipal"/> created by the IAuthenticationManager.LinkAuthentication method.
    /// </summary>
    public IPrincipal Principal { get; private set; }
    /// <summary>
    /// The LoginState as determined by the Principal.
    /// </summary>
    public LoginState LoginState {
      // The state is derived only from Principal: any non-null principal counts as logged in, even
      // with an empty SessionKey.
      get { return Principal == null ? LoginState.LoggedOutMustLoginExplicitly : LoginState.LoggedIn; }
    }
    /// <summary>
    /// Returns a <see cref="System.Collections.Generic.Dictionary{TKey,TValue}"/> instance that can be used to set or retrieve extended properties.
    /// </summary>
    public IDictionary<String, Object> ExtendedPropertyMap { get; private set; }

    /// <summary>
    /// Called on logout. Resetting the principal makes LoginState report
    /// LoggedOutMustLoginExplicitly, and replacing the map drops the stored "Options" and
    /// "EncryptedCredential" entries.
    /// </summary>
    internal void Clear() {
      Principal = null;
      SessionKey = Guid.Empty;
      ExtendedPropertyMap = new Dictionary<string, object>();
    }
  }
}
