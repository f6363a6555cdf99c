using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using FensaFen.Core;
using FensaFen.Core.Composition;
using System.Web;
using System.Web.Configuration;
using System.Web.Management;

namespace FensaFen.EntityModel.Web {
  /// <summary>
  /// A login manager that will integrate with any authentication service that is configured in the 
  /// application's Web.config file. This includes Forms and Windows authentication.  
  /// </summary>
  /// <remarks>
  /// To enable, set FensaFenConfig.Instance.ObjectServer.ServerSettings.UseAspSecurity = true in your server
  /// config code, or set UseAspSecurity = "True" in your application's web.config file.
  /// </remarks>
  /// <example>
  /// Below are examples of the configuration in-code and via web.config.
  /// <code>
  /// ...snip
  /// public class AspSecurityConfiguration : FensaFenServerConfiguration {
  ///    public AspSecurityConfiguration() { 
  ///       ... snip ...
  ///       FensaFenConfig.Instance.ObjectServer.ServerSettings.UseAspSecurity = true;
  ///    }
  /// 
  /// 
  /// &lt;!-- Web.config file -->
  /// &lt;configuration&gt;
  ///   &lt;appSettings&gt;
  ///     &lt;!-- Note: this setting is now deprecated. Login settings are now configured using the ServerSettings -->
  ///     &lt;add key="UseAspSecurity" value="True" /&gt;
  ///   &lt;/appSettings&gt;
  ///   &lt;connectionStrings&gt;
  ///     &lt;add name="NwConnection" connectionString="Data Source=(local);Initial Catalog=Northwind; Integrated Security=True" /&gt;
  ///   &lt;/connectionStrings&gt;
  /// ...snip
  /// </code>
  /// </example>
  [DefaultExport(typeof(IEntityLoginManager))]
  public class AspAuthenticatingLoginManager : IEntityLoginManager {

    #region Constructor

    /// <summary>
    /// Constructor. Checks ASP.NET security settings and prints warnings to trace as necessary.
    /// </summary>
    public AspAuthenticatingLoginManager() {
      // Construction only traces warnings. A missing aspNetCompatibilityEnabled flag does not stop
      // the login manager from being created.
      TraceFns.WriteLine("ASP.NET security service integration enabled");
      TraceFns.WriteLine("ASP.NET authentication mode: " + Enum.Parse(typeof(AuthenticationMode), GetAuthenticationMode().ToString()));
      // Without ASP.NET compatibility, WCF requests run with no HttpContext. The current-user
      // lookup then finds no user, and setting or clearing the forms cookie is skipped.
      if (!ServiceHostingEnvironment.AspNetCompatibilityEnabled) {
        TraceFns.WriteLine("The aspNetCompatibilityEnabled flag is not set on the serviceHostingEnvironment element in the config.  "
          + "If running in IIS some ASP.NET security features will not be available.");
      }
      // Resolved once per instance from composition. Every anonymous or guest login reuses this
      // delegate.
      this.GetAnonymousUser = CompositionHost.Instance.GetDefaultExportedFunc<Func<UserBase>>("GetAnonymousUser");
    }

    #endregion

    #region Main authentication logic.

    /// <summary>
    /// Performs authentication based on the login credentials supplied, and returns an <see cref="IPrincipal"/>
    /// representing the current user.
    /// </summary>
    /// <param name="credential">The <see cref="ILoginCredential"/> to use for authentication</param>
    /// <param name="entityManager">The <see cref="EntityManager"/> on which to perform authentication</param>
    /// <returns>An <see cref="IPrincipal"/> representing the current user.</returns>
    public IPrincipal Login(ILoginCredential credential, EntityManager entityManager) {
      // The manager from the most recent Login or Logout call is kept for use by overrides.
      this.EntityManager = entityManager;
      // A null credential means no validation is done here. The user already established by the
      // host is taken, or the anonymous user if none is.
      if (credential == null) {
        return NonCredentialAuthentication();
      }
      else {
        return CredentialAuthentication(credential);
      }
    }

    /// <summary>
    /// Performs any necessary logout steps.
    /// </summary>
    /// <param name="principal">The <see cref="IPrincipal"/> to logout.</param>
    /// <param name="entityManager">The <see cref="EntityManager"/> on which to perform authentication</param>
    public void Logout(IPrincipal principal, EntityManager entityManager) {
      this.EntityManager = entityManager;
      LogoutCore(principal);
    }

    /// <summary>
    /// The ambient or anonymous principal is copied into a new principal, and then its profile
    /// values are filled in.
    /// </summary>
    private IPrincipal NonCredentialAuthentication() {

      var principal = GetCurrentPrincipal();
      var newPrincipal = CreateUserCore(principal);
      SetUserProfile(newPrincipal as UserBase);
      return newPrincipal;
    }

    /// <summary>
    /// The HttpContext user is used only when it is authenticated and the mode is Forms or Windows.
    /// Under None or Passport, even an authenticated user takes the anonymous path, which throws if
    /// anonymous login is off.
    /// </summary>
    private IPrincipal GetCurrentPrincipal() {

      // With no HttpContext, the call is treated the same as an unauthenticated request.
      var currentPrincipal = System.Web.HttpContext.Current != null ? System.Web.HttpContext.Current.User : null;

      IPrincipal authenticatedPrincipal = null;
      if (currentPrincipal != null && currentPrincipal.Identity.IsAuthenticated) {
        authenticatedPrincipal = currentPrincipal;
      }

      if (GetAuthenticationMode() == AuthenticationMode.Forms && authenticatedPrincipal != null) {
        return authenticatedPrincipal;
      }

      if (GetAuthenticationMode() == AuthenticationMode.Windows && authenticatedPrincipal != null) {
        return authenticatedPrincipal;
      }
      else {
        if (AllowAnonymousLogin) {
          return GetAnonymousUser();
        }
        else {
          throw new LoginException(LoginExceptionType.Unauthenticated,
            "The current user is not authorized, and guest access is not allowed.");
        }
      }
    }


    private IPrincipal CredentialAuthentication(ILoginCredential credential) {
      var authenticated = false;
      var userName = credential.UserName;
      // Credentials are validated only under Forms authentication. In every other mode the
      // supplied name and password are ignored.
      if (GetAuthenticationMode() != AuthenticationMode.Forms) {
        if (!AllowAnonymousLogin) {
          throw new LoginException(LoginExceptionType.Unauthenticated,
            "Forms authentication is not enabled, yet the FensaFen configuration AllowAnonymousLogin setting is off, indicating that " +
            "credentials require validation.  If you allow anonymous users then set the AllowAnonymousLogin flag to true; otherwise, turn " +
            "Forms authentication on in your config.");
        }
        return CreateUserCore(GetAnonymousUser());
      }

      // Throws LoginException when the membership provider itself fails. Returns false for a wrong
      // name or password.
      authenticated = ValidateUserCore(credential);
      if (!authenticated) {
        throw new LoginException(LoginExceptionType.Unauthenticated, "The login credentials supplied are invalid.");
      }

      IEnumerable<string> roles = null;
      if (authenticated) {
        // Roles are read before the cookie is written. Roles are null, not empty, when the role
        // manager is disabled.
        roles = GetRolesCore(credential);
        SetCookieCore(credential);
      }

      // The mode is Forms here, so the identity is labelled "Forms".
      var newPrincipal = CreateUserCore(userName, authenticated, roles);
      SetUserProfile(newPrincipal as UserBase);
      return newPrincipal;
    }

    /// <summary>
    /// Protected virtual method that validates the supplied login credentials. Override this method to
    /// introduce alternatives to ASP.NET membership, such as de-serialized credentials, etc.
    /// </summary>
    /// <param name="credential">The login credentials, such as username and password.</param>
    /// <returns>
    /// True if the supplied login credentials successfully identify a user.
    /// </returns>
    protected virtual bool ValidateUserCore(ILoginCredential credential) {
      try {
        // Uses the default membership provider from Web.config. Only the message of a provider
        // exception is carried into the LoginException.
        return System.Web.Security.Membership.ValidateUser(credential.UserName, credential.Password);
      }
      catch (Exception ex) {
        throw new LoginException("Error using ASP.NET Membership: " + ex.Message);
      }
    }

    /// <summary>
    /// Protected virtual method that provides a list of roles to which the authenticated user belongs.
    /// </summary>
    /// <param name="credential">The login credentials.  The UserName property is most commonly used
    /// to find the relevant roles data.</param>
    /// <returns>
    /// A collection of role names corresponding to roles to which the authenticated user belongs
    /// </returns>
    protected virtual IEnumerable<string> GetRolesCore(ILoginCredential credential) {
      // Roles.Enabled follows the roleManager element in config.
      if (System.Web.Security.Roles.Enabled) {
        return System.Web.Security.Roles.Provider.GetRolesForUser(credential.UserName);
      }
      return null;
    }

    /// <summary>
    /// Protected virtual method that sets the cookie for the user, based on the login credentials supplied.
    /// This method is basically a no-op if ASP.NET Compatibility has not been enabled in the Web.config file.
    /// </summary>
    /// <param name="credential"></param>
    protected virtual void SetCookieCore(ILoginCredential credential) {
      // SetAuthCookie writes to the ASP.NET response, which a WCF call only has in compatibility
      // mode.
      if (!AspNetCompatibilityEnabled) { return; }

      var forms = credential as FormsAuthenticationLoginCredential;
      // Only a FormsAuthenticationLoginCredential with IsPersistent set gets a persistent cookie.
      // Any other credential gets a session cookie.
      var isPersistent = forms != null && forms.IsPersistent;
      System.Web.Security.FormsAuthentication.SetAuthCookie(credential.UserName, isPersistent);
    }

    /// <summary>
    /// Protected virtual method that populates the supplied <see cref="UserBase"/> with profile information when 
    /// profiles are enabled in Web.config.  This method can be overridden to update users from a source 
    /// other than ASP.NET profiles.
    /// </summary>
    /// <param name="user">The user that should be updated with profile information.</param>
    protected virtual void SetUserProfile(UserBase user) {
      // Profiles are filled only when profiles are enabled, the principal is a UserBase and its
      // type is a subclass. A plain UserBase has no profile properties to receive.
      if (!System.Web.Profile.ProfileManager.Enabled) { return; }
      if (user == null) { return; }
      if (user.GetType() == typeof(UserBase)) { return; }

      var profile = System.Web.Profile.ProfileBase.Create(user.Name);
      // Each profile property is copied to a public writable property of the same name on the user
      // type. Profile properties with no match are ignored. A value of the wrong type makes
      // SetValue throw.
      foreach (var setting in System.Web.Profile.ProfileBase.Properties.OfType<SettingsProperty>()) {
        var property = user.GetType().GetProperty(setting.Name);
        if (property != null && property.CanWrite) {
          property.SetValue(user, profile.GetPropertyValue(setting.Name), null);
        }
      }
    }

    #endregion

    #region User creation methods.

    /// <summary>
    /// Protected virtual method that creates a new <see cref="IPrincipal"/> object reflecting the user name,
    /// authentication status and roles data supplied.
    /// </summary>
    /// <param name="name">The name of the authenticated user.</param>
    /// <param name="isAuthenticated">A boolean specifying whether the user has authenticated.</param>
    /// <param name="roles">A collection of user role names.</param>
    /// <returns>
    /// An <see cref="IPrincipal"/> object representing the user
    /// </returns>
    protected IPrincipal CreateUserCore(string name, bool isAuthenticated, IEnumerable<string> roles) {
      // This overload is reached only after Forms validation, so the "Anonymous" label is not
      // produced from the shown callers.
      var authenticationType = GetAuthenticationMode() == AuthenticationMode.Forms ? "Forms" : "Anonymous";
      return CreateUserCore(name, isAuthenticated, authenticationType, roles);
    }

    /// <summary>
    /// Protected virtual method that creates a new <see cref="IPrincipal"/> object that copies the login 
    /// creditials of the supplied <see cref="IPrincipal"/> object.
    /// </summary>
    /// <param name="currentUser">The <see cref="IPrincipal"/> object whose credentials should be copied.</param>
    /// <returns>
    /// An <see cref="IPrincipal"/> representing the user
    /// </returns>
    protected IPrincipal CreateUserCore(IPrincipal currentUser) {
      var rolePrincipal = currentUser as System.Web.Security.RolePrincipal;
      // Only a RolePrincipal yields roles. A WindowsPrincipal or anonymous user gets an empty role
      // list, so Windows group membership is not carried over.
      var roles = rolePrincipal != null ? rolePrincipal.GetRoles() : new string[] { };
      return CreateUserCore(currentUser.Identity.Name,
        currentUser.Identity.IsAuthenticated,
        currentUser.Identity.AuthenticationType,
        roles);
    }

    /// <summary>
    /// Underlying method used by the protected CreateUserCore overloads.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="isAuthenticated"></param>
    /// <param name="authenticationType"></param>
    /// <param name="roles"></param>
    /// <returns></returns>
    private IPrincipal CreateUserCore(string name, bool isAuthenticated, string authenticationType, IEnumerable<string> roles) {
      var identity = CreateIdentityCore(name, authenticationType, isAuthenticated);
      var principal = CreatePrincipalCore(identity, roles);
      return principal;
    }

    /// <summary>
    /// Protected virtual method called to create an instance of an <see cref="UserIdentity"/> object to be used as an <see cref="IIdentity"/>
    /// component of a user principal.  This method can be overriden to return an alternative implementation of IIdentity.
    /// </summary>
    /// <param name="name">The user name</param>
    /// <param name="authenticationType">The type of authentication used to authenticate the user</param>
    /// <param name="isAuthenticated">True if user is authenticated</param>
    /// <returns>
    /// An <see cref="IIdentity"/>
    /// </returns>
    protected virtual IIdentity CreateIdentityCore(string name, string authenticationType, bool isAuthenticated) {
      return new UserIdentity(name, authenticationType, isAuthenticated);
    }

    /// <summary>
    /// Protected virtual method called to create an instance of a <see cref="UserBase"/> object to be used as an <see cref="IPrincipal"/>
    /// This method can be overriden to return an alternative implementation of IPrincipal.
    /// </summary>
    /// <param name="identity">The user identity</param>
    /// <param name="roles">The user roles</param>
    /// <returns>
    /// An <see cref="IPrincipal"/>
    /// </returns>
    protected virtual IPrincipal CreatePrincipalCore(IIdentity identity, IEnumerable<string> roles) {
      return UserBase.Create(identity, roles);
    }

    #endregion

    /// <summary>
    /// Protected virtual method called to perform any logout steps.  This method is basically a no-op if Forms authentication 
    /// is not being used.
    /// </summary>
    /// <param name="principal">The <see cref="IPrincipal"/> object representing the current user.</param>
    protected virtual void LogoutCore(IPrincipal principal) {
      // Nothing is done without compatibility mode. Windows authentication has no sign-out step.
      if (!AspNetCompatibilityEnabled) { return; }

      if (GetAuthenticationMode() == AuthenticationMode.Forms) {
        // Clears the forms authentication ticket cookie for the current response.
        System.Web.Security.FormsAuthentication.SignOut();
      }
    }

    #region Protected and private properties

    /// <summary>
    /// Gets the <see cref="EntityManager"/> used by this instance
    /// </summary>
    protected EntityManager EntityManager { get; private set; }

    ///<summary>
    /// Configured function that returns an <see cref="UserBase"/> to be used as the current user for anonymous or guest users.
    ///</summary>
    public Func<UserBase> GetAnonymousUser { get; private set; }

    #endregion

    #region Static ASP.NET configuration settings.

    ///<summary>
    /// Returns the value of AllowAnonymousLogin from the FensaFenConfig, typically specified in the application's config.
    ///</summary>
    public static bool AllowAnonymousLogin {
      // Read on every access, so the value always reflects the current server settings.
      get { return FensaFenConfig.Instance.ObjectServer.ServerSettings.AllowAnonymousLogin; }
    }

    ///<summary>
    /// Returns the value of AspNetCompatibilityEnabled from the ServiceHostEnvironment, typically specified in the 
    /// application's web.config file.
    ///</summary>
    public static bool AspNetCompatibilityEnabled {
      get { return ServiceHostingEnvironment.AspNetCompatibilityEnabled; }
    }

    ///<summary>
    /// Returns the value of the Mode setting for the authentication element in the application's web.config file.  Possible
    /// return values are Forms, Windows, None and Passport. The default is Windows.
    ///</summary>
    public static AuthenticationMode GetAuthenticationMode() {
      // The section is read on each call. Mode defaults to Windows when the authentication element
      // does not set it.
      var section = (AuthenticationSection)ConfigurationManager.GetSection("system.web/authentication");
      return section.Mode;
    }

    #endregion

  }
}
