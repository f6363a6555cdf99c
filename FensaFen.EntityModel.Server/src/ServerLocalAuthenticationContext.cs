/*
 * Supplies an authentication context for server-side use: the principal comes from the calling
 * thread, the login state is always LoggedIn, and the session key is read from the bundle given at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Principal;
using FensaFen.EntityModel.Security;
using System.Collections;

namespace FensaFen.EntityModel.Server {
  internal class ServerLocalAuthenticationContext : IAuthenticationContext {
    public ServerLocalAuthenticationContext(SessionBundle bundle) {
      this.SessionBundle = bundle;
      this.ExtendedPropertyMap = new Dictionary<String, Object>();
    }

    /// <summary>
    /// Read on each access, so it reflects whatever principal the calling thread holds at that
    /// moment.
    /// </summary>
    public IPrincipal Principal { get { return Thread.CurrentPrincipal; } }
    public SessionBundle SessionBundle { get; private set; }

    public LoginState LoginState { get { return LoginState.LoggedIn; } }

    public Guid SessionKey { get { return SessionBundle.SessionKey; } }

    public IDictionary<String, Object> ExtendedPropertyMap { get; private set; }

  }
}
