/*
 * Manages login sessions on the server and starts the service hosts. SessionManager keeps a locked
 * map from session key to ServerSession. It checks each request's SessionBundle by looking up that
 * key and, when allowed, logs the user in again from the bundle's encrypted credential; a timer
 * drops sessions that have not been touched within the timeout. The login manager is taken from
 * composition first, then the default instance, then NullLoginManager, which hands out numbered
 * guest users. EntityServerController and EntityServiceController open ServiceHosts with base
 * addresses from config or computed ones, ErrorBehaviorAttribute adds one error handler to every
 * channel dispatcher, and EntityServerPocoSaveAdapter sends each changed POCO entity to insert,
 * update or delete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Security.Principal;

using FensaFen.Core;
using FensaFen.EntityModel.Edm;


namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// The session map is shared by request threads and the timer thread, so every read or write of
  /// _sessionMap locks on the dictionary itself.
  /// </summary>
  internal class SessionManager {


    #region ctor

    /// <summary>
    /// The timer fires every minute, or every SessionTimeout if that is shorter. SessionTimeout
    /// built from config is whole minutes and at least one, so the shorter branch only applies when
    /// _sessionTimeout was set to a smaller non-zero value first.
    /// </summary>
    public SessionManager(IEntityServer server, FensaFen.Core.Composition.CompositionContext compositionContext) {
      _sessionMap = new Dictionary<Guid, ServerSession>();
      _loginManager = this.GetLoginManager(compositionContext);
      _entityServer = server;

      _encryptionKey = ServerSettings.SessionEncryptionKey;
      _compositionContext = compositionContext;

      TimeSpan timerInterval = new TimeSpan(0, 1, 0);

      if (SessionTimeout < timerInterval) {
        timerInterval = SessionTimeout;
      }

      _sessionTimer = new System.Timers.Timer();
      _sessionTimer.Interval = timerInterval.TotalMilliseconds;
      _sessionTimer.Elapsed += this.SessionTimerElapsed;

      _sessionTimer.Start();
    }

    /// <summary>
    /// The timer is disabled while the sweep runs so that a slow sweep cannot overlap the next
    /// tick; Start turns it back on afterwards.
    /// </summary>
    private void SessionTimerElapsed(object sender, System.Timers.ElapsedEventArgs e) {
      _sessionTimer.Enabled = false;
      this.RemoveExpiredSessions();
      _sessionTimer.Start();
    }

    private FensaFen.Core.Configuration.ServerSettingsElement ServerSettings {
      get { return FensaFen.Core.FensaFenConfig.Instance.ObjectServer.ServerSettings; }
    }
    #endregion

    #region Login/Logout

    /// <summary>
    /// The product key is checked before any credential is used. Validate runs with loginIfNotInMap
    /// set to true, so a key not yet in the map goes through the login manager, and on success the
    /// bundle is stored as a new session.
    /// </summary>
    public SessionBundle Login(ILoginCredential credential) {

      this.CheckProductAuthorization();
      // SessionBundles constructed here should ALWAYS have an EncryptedCredential. 
      // The reason is if the server recycles then the
      // Server will not know anything about the new SessionBundle's session key so
      // it cannot recover, since it only has EncrytedCredential on which to rely.
      var sessionBundle = new SessionBundle(credential, _encryptionKey);
      Validate(sessionBundle, true);
      return sessionBundle;
    }

    /// <summary>
    /// The sweep runs before the lookup so that a key past its timeout is already gone. Validate
    /// runs with false, so an unknown key throws LoginException instead of creating a session.
    /// </summary>
    public SessionBundle Login(Guid sessionKey) {
      var bundle = new SessionBundle(sessionKey);
      RemoveExpiredSessions();
      // no credential, aka no encrypted credential - do not AddSession so FalseLogin test works
      Validate(bundle, false);
      return bundle;
    }

    /// <summary>
    /// The entry is removed under the lock, and its persistent connections are cleared there when
    /// per-session connections are configured. The login manager's Logout runs outside the lock,
    /// with a null principal if the key was unknown. The method returns true in every case.
    /// </summary>
    public bool Logout(Guid sessionKey) {

      ServerSession ss = null;
      lock (_sessionMap) {
        _sessionMap.TryGetValue(sessionKey, out ss);
        _sessionMap.Remove(sessionKey);
        if (ss != null
          && FensaFen.Core.FensaFenConfig.Instance.ObjectServer.ServerSettings.UsePersistentDbConnectionPerSession) {
          ss.SessionBundle.GetServerSessionInfo().PersistentConnectionMap.RemoveAll();
        }
      }
      var principal = ss != null ? ss.Principal : null;
      EntityManager entityManager = _entityServer.CreateServerEntityManager(null);

      _loginManager.Logout(principal, entityManager);
      return true;
    }

    #endregion

    #region Validate

    /// <summary>
    /// Sets the server flag and the thread's entity server before anything else, so they are in
    /// place even for server bundles. A server bundle returns the thread's current principal
    /// unchanged. Any other bundle's principal becomes Thread.CurrentPrincipal, and it is also the
    /// return value.
    /// </summary>
    public System.Security.Principal.IPrincipal Validate(SessionBundle sessionBundle, Boolean loginIfNotInMap = true) {

      if (sessionBundle == null) {
        throw new System.InvalidOperationException("Security credential not supplied with request.");
      }

      FensaFen.Core.FensaFenApplication.IsExecutingOnServer = true;
      EntityManager.ThreadLocalEntityServer = _entityServer;
      if (sessionBundle.IsServerSessionBundle) {
        return System.Threading.Thread.CurrentPrincipal;
      }

      // if currentUser is null, (which should not generally occur) an exception will be thrown
      var currentUser = GetPrincipal(sessionBundle, loginIfNotInMap);
      System.Threading.Thread.CurrentPrincipal = currentUser;

      return currentUser;
    }

    /// <summary>
    /// Looks up the session key first. On a miss it either throws (re-login required) or logs in
    /// from the encrypted credential, then stores the result on the incoming bundle.
    /// </summary>
    private System.Security.Principal.IPrincipal GetPrincipal(SessionBundle sessionBundle, Boolean loginIfNotInMap) {

      if (sessionBundle == null) {
        throw new PersistenceSecurityException("The request did not contain a security token.");
      }

      if (sessionBundle.IsServerSessionBundle) {
        return null;
      }

      var principal = GetPrincipalFromSessionKey(sessionBundle);
      if (principal == null) {
        if (!loginIfNotInMap) {
          throw new LoginException("SessionKey was not found.  You must re-login.");
        }
        principal = GetPrincipalFromEncryptedCredential(sessionBundle);
      }
      sessionBundle.Principal = principal;

      return principal;

    }

    /// <summary>
    /// A hit refreshes LastTouchTs, which is what keeps a session from being swept. It also makes
    /// the stored bundle, not the incoming one, the static CurrentSessionBundle, and copies the
    /// stored principal onto the incoming bundle.
    /// </summary>
    private System.Security.Principal.IPrincipal GetPrincipalFromSessionKey(SessionBundle sessionBundle) {

      lock (_sessionMap) {
        ServerSession ss;
        if (_sessionMap.TryGetValue(sessionBundle.SessionKey, out ss)) {
          ss.LastTouchTs = DateTime.Now;
          SessionBundle.CurrentSessionBundle = ss.SessionBundle;
          sessionBundle.Principal = ss.Principal;
          return ss.Principal;
        }
        return null;
      }
    }

    /// <summary>
    /// Decrypts with the server's key. A bundle without a credential passes null to the login
    /// manager, which may still return a principal; NullLoginManager ignores the credential. After
    /// storing the session, the principal is read back through the map so that CurrentSessionBundle
    /// and the touch time come from the stored entry. A null result throws FensaFenException.
    /// </summary>
    private System.Security.Principal.IPrincipal GetPrincipalFromEncryptedCredential(SessionBundle sessionBundle) {

      System.Security.Principal.IPrincipal principal;
      if (sessionBundle.EncryptedCredential != null) {
        var cred = CredentialEncryptor.Decrypt(sessionBundle.EncryptedCredential, _encryptionKey);
        principal = GetPrincipalFromCredential(cred);
      } else {
        principal = this.GetPrincipalFromCredential(null);
      }

      if (principal != null) {
        sessionBundle.Principal = principal;
        this.AddServerSession(sessionBundle);

        // Since adding SessionBundle, we need to extract the Principle from the SessionBundle now.
        principal = this.GetPrincipalFromSessionKey(sessionBundle);
      }
      if (principal == null) {
        throw new FensaFen.Core.FensaFenException("Session Bundle is invalid");
      }
      return principal;


    }

    /// <summary>
    /// A LoginException from the login manager passes through unchanged, and any other exception is
    /// wrapped in one, so callers only need to catch LoginException.
    /// </summary>
    private System.Security.Principal.IPrincipal GetPrincipalFromCredential(ILoginCredential pCredential) {
      var entityManager = _entityServer.CreateServerEntityManager(null);
      try {
        return _loginManager.Login(pCredential, entityManager);
      } catch (LoginException) {
        throw;
      } catch (Exception ex) {
        throw new LoginException("Unable to login: " + ex.Message);
      }
    }

    /// <summary>
    /// The indexer overwrites any existing session under the same key rather than failing on a
    /// duplicate.
    /// </summary>
    private void AddServerSession(SessionBundle sessionBundle) {


      lock (_sessionMap) {
        var session = new ServerSession(sessionBundle);
        _sessionMap[sessionBundle.SessionKey] = session;
        SessionBundle.CurrentSessionBundle = sessionBundle;
      }
    }
    #endregion

    #region Misc Non-Public Methods

    /// <summary>
    /// Throws FensaFenLicenseException with the key's message when the product key is not valid;
    /// only the credential Login calls this.
    /// </summary>
    private void CheckProductAuthorization() {
      var info = AuthHelper.Instance.ProductKeyInfo;
      if (!info.IsValid) {
        throw new FensaFenLicenseException(info.AuthorizationMessage);
      }
    }

    /// <summary>
    /// Cutoff is now minus SessionTimeout; with 30 minutes at 10:00, sessions last touched before
    /// 9:30 are removed. Keys are copied to a list first because removing entries while the Where
    /// query enumerates the dictionary would break the enumeration. Returns the count left.
    /// </summary>
    private int RemoveExpiredSessions() {
      var minTs = DateTime.Now - this.SessionTimeout;
      lock (_sessionMap) {
        var expired = _sessionMap.Where(kvp => kvp.Value.LastTouchTs < minTs).Select(kvp => kvp.Key).ToList();
        expired.ForEach(k => _sessionMap.Remove(k));
        return _sessionMap.Count;
      }
    }

    /// <summary>
    /// Computed once and cached, with zero meaning not yet computed. A UserSessionTimeout of 20
    /// gives 20 minutes, and 0 or a negative value gives 30. Later config changes are not picked
    /// up.
    /// </summary>
    internal TimeSpan SessionTimeout {
      get {
        if (_sessionTimeout == TimeSpan.Zero) {
          int timeoutMinutes = ServerSettings.UserSessionTimeout;
          if (timeoutMinutes > 0) {
            _sessionTimeout = new TimeSpan(0, timeoutMinutes, 0);
          } else {
            _sessionTimeout = new TimeSpan(0, 30, 0);
          }
        }
        return _sessionTimeout;
      }
    }
    #endregion

    #region GetLoginManager Members

    /// <summary>
    /// Resolution order: an exported IEntityLoginManager from the composition context, then the
    /// default instance when ASP.NET security services are enabled, then NullLoginManager. The
    /// logging only traces which path was taken.
    /// </summary>
    private IEntityLoginManager GetLoginManager(FensaFen.Core.Composition.CompositionContext compositionContext) {

        TraceFns.WriteLine("Anonymous access: " + (ServerSettings.AllowAnonymousLogin ? "enabled" : "disabled"));

      IEntityLoginManager loginManager = null;
      loginManager = FensaFen.Core.Composition.CompositionHost.Instance.GetExportedInstance<IEntityLoginManager>(false, ImportCardinality.ZeroOrOne, CreationPolicy.Any, compositionContext);
      if (loginManager != null)
        return loginManager;

      if (ServerSettings.UseAspNetSecurityServices) {
        TraceFns.WriteLine("Looking for AspAuthenticatingLoginManager");
        loginManager = FensaFen.Core.Composition.CompositionHost.Instance.GetDefaultInstance<IEntityLoginManager>();
      }

      if (loginManager == null) {
        var nlm = new NullLoginManager();
        TraceFns.WriteLine("No Login Manager found. " + nlm.Description);
        loginManager = nlm;
      }

      return loginManager;
    }


    #endregion

    #region Inner Classes

    /// <summary>
    /// Holds one stored bundle and its last-use time. The principal is read from the bundle each
    /// time, and LastTouchTs starts at creation.
    /// </summary>
    internal class ServerSession {
      public ServerSession(SessionBundle sessionBundle) {
        this.SessionBundle = sessionBundle;
        this.LastTouchTs = DateTime.Now;
      }

      public SessionBundle SessionBundle { get; private set; }

      public System.Security.Principal.IPrincipal Principal { get { return SessionBundle.Principal; } }

      public DateTime LastTouchTs { get; set; }



    }
    #endregion

    /// <summary>
    /// Keyed by SessionKey; also serves as the lock object for every session-map access.
    /// </summary>
    System.Collections.Generic.Dictionary<Guid, ServerSession> _sessionMap;
    private string _encryptionKey;
    FensaFen.Core.Composition.CompositionContext _compositionContext;
    /// <summary>
    /// Zero means not yet computed; see SessionTimeout.
    /// </summary>
    internal TimeSpan _sessionTimeout;
    System.Timers.Timer _sessionTimer;
    IEntityServer _entityServer;

    IEntityLoginManager _loginManager;
  }
}

namespace FensaFen.EntityModel.Server {
  using System.Diagnostics.CodeAnalysis;
  /// <summary>
  /// PartNotDiscoverable keeps composition from offering this class as an IEntityLoginManager
  /// export, so it is only used as the explicit fallback in SessionManager.
  /// </summary>
  [PartNotDiscoverable]
  internal class NullLoginManager : IEntityLoginManager {

    /// <summary>
    /// The guest factory is resolved once, at construction, from the default export named
    /// GetAnonymousUser, such as GuestAnonymousUser.GetAnonymousUser.
    /// </summary>
    public NullLoginManager() {
      this.GetAnonymousUser = FensaFen.Core.Composition.CompositionHost.Instance.GetDefaultExportedFunc<Func<UserBase>>("GetAnonymousUser");
    }

    /// <summary>
    /// Runs the same checks as Login in the same order, so the text matches what Login will do.
    /// </summary>
    public String Description {
      get {
        if (ServerSettings.LoginManagerRequired) {
          return "The LoginManagerRequired flag is set, no logins will be accepted.";
        } else if (!ServerSettings.AllowAnonymousLogin) {
          return "AllowAnonymousLogin is disabled, no logins will be accepted.";
        } else {
          return "User will always be logged in as Guest, regardless of credentials.";
        }
      }
    }

    /// <summary>
    /// The credential and entityManager are ignored. LoginManagerRequired is checked before
    /// AllowAnonymousLogin, so it decides the exception when both would reject; otherwise each call
    /// returns a new guest.
    /// </summary>
    public System.Security.Principal.IPrincipal Login(ILoginCredential credential, EntityManager entityManager) {

      if (ServerSettings.LoginManagerRequired) {
        throw new LoginException(LoginExceptionType.NoLoginManager, "A Login Manager is required but was not found.");
      } else if (!ServerSettings.AllowAnonymousLogin) {
        throw new LoginException("Support for Anonymous logins is not enabled.");
      }

      return this.GetAnonymousUser();
     }

    public void Logout(System.Security.Principal.IPrincipal principal, EntityManager entityManager) {
    }

    private FensaFen.Core.Configuration.ServerSettingsElement ServerSettings {
      get { return FensaFen.Core.FensaFenConfig.Instance.ObjectServer.ServerSettings; }
    }

    public Func<UserBase> GetAnonymousUser {get; private set;}
  }

  /// <summary>
  /// Supplies the default anonymous-user factory, and each call yields a fresh, distinctly numbered
  /// identity.
  /// </summary>
  internal class GuestAnonymousUser {
    private static object _lock = new object();
    private static long _guestNumber = 0;

    [Export("GetAnonymousUser")]
    [ExportMetadata("IsDefault", true)]
    public UserBase GetAnonymousUser() {
      var name = "Guest - " + NextGuestNumber();
      var identity = new UserIdentity(name, "Anonymous", false);
      return new UserBase(identity);
    }

    /// <summary>
    /// The counter is shared by all instances under one lock, so concurrent calls get different
    /// numbers. The first guest is "Guest - 1", and after Int64.MaxValue the next value is 0.
    /// </summary>
    private static long NextGuestNumber() {
      lock (_lock) {
        _guestNumber = _guestNumber == Int64.MaxValue ? 0 : _guestNumber + 1;
        return _guestNumber;
      }
    }

  }
}

namespace FensaFen.EntityModel.Server {

  /// <summary>
  /// A base class for saving POCO entities on the server.
  /// </summary>
  [FensaFen.Core.Composition.InterfaceExport(typeof(EntityServerPocoSaveAdapter))]
	public abstract class EntityServerPocoSaveAdapter  {
    /// <summary>
    /// Subclasses do the actual storage work; UpdateEntity also receives the backup copy taken
    /// before the entity changed.
    /// </summary>
    public abstract void InsertEntity(Object entity);
    public abstract void UpdateEntity(Object entity, object originalEntity);
    public abstract void DeleteEntity(Object entity);

    #region Save Methods

    #region Save

    /// <summary>
    /// Only PocoEntityAspect items are kept, and other aspects are skipped. allEntities is a lazy
    /// projection over the materialized list and is handed to BeforeSave. Entities are processed in
    /// group order, and states other than added, modified or deleted are skipped. AfterSave runs
    /// only if no call in the loop throws.
    /// </summary>
    internal void Save(IEnumerable<IGrouping<Type, EntityAspect>> groupedAspects, SaveOptions saveOptions) {

      var entityParts = groupedAspects.SelectMany(g => g).OfType<PocoEntityAspect>().ToList();
      var allEntities = entityParts.Select(w => w.Entity);
      BeforeSave(allEntities, saveOptions);

      foreach (var pocoEntityAspect in entityParts) {

        var entityState = pocoEntityAspect.EntityState;

        if (entityState.IsAdded()) {

          this.InsertEntity(pocoEntityAspect.Entity);
        } else if (entityState.IsModified()) {
          this.UpdateEntity(pocoEntityAspect.Entity, pocoEntityAspect._originalBackupEntity);
        } else if (entityState.IsDeleted()) {
          DeleteEntity(pocoEntityAspect.Entity);
        }
      }
      AfterSave();
    }

    /// <summary>
    /// Empty hooks that subclasses may override; BeforeSave sees every POCO entity in the save,
    /// including unchanged ones.
    /// </summary>
    public virtual void BeforeSave(System.Collections.IEnumerable entities, SaveOptions saveOptions) {
    }

    public virtual void AfterSave() {
    }
    #endregion



    #endregion

  }
}

namespace FensaFen.EntityModel.Server {
  using System;
  using System.Collections.Generic;
  using System.ServiceModel;
  using FensaFen.Core;
  using System.ServiceModel.Configuration;
  using FensaFen.Core.Reflection;
  using System.Reflection;
  using System.Diagnostics.CodeAnalysis;

  /// <summary>
  /// Builds an EntityServer and hosts it, raising EntityServerException when the host cannot open
  /// or ends up with no endpoints.
  /// </summary>
  internal static class EntityServerController {
    public static ServiceHost Start(String dataSourceExtension, String compositionContextName, String serviceName) {

      ServiceHost hostInstance = null;
      EntityServer provider = new EntityServer(dataSourceExtension, compositionContextName);

      List<Uri> baseAddresses = new List<Uri>();
      // When config defines the service under any name found by DefinedInConfig, one computed base
      // address is added only if the config gives none. Otherwise the computed address is the only
      // one.
      var serviceInConfig = DefinedInConfig(serviceName);
      if (serviceInConfig != null) {
        TraceFns.WriteLine("Trying automatic configuration of " + serviceName + " using " + FensaFenConfig.ConfigFileName);
        var section = ServiceModelFns.GetServicesSection();
        if (section.Services[serviceInConfig].Host.BaseAddresses.Count == 0) {
          baseAddresses.Add(new Uri(RemoteServiceFns.GetBaseAddress(serviceName)));
        };
      }
      else {
        TraceFns.WriteLine("Trying programmatic configuration of " + serviceName + " using fensafen.configuration section");
        baseAddresses.Add(new Uri(RemoteServiceFns.GetBaseAddress(serviceName)));
      }
      // Any failure while building or opening the host is traced and wrapped as a Startup/Security
      // EntityServerException.
      try {
        hostInstance = new EntityServerHost(provider, baseAddresses.ToArray());
        hostInstance.Open();
      }
      catch (Exception ex) {
        var msg = "Unable to start the " + serviceName + " service.";
        TraceFns.WriteLine(ex.ToString());
        throw new EntityServerException(msg, ex, PersistenceOperation.Startup, PersistenceFailure.Security);
      }

      foreach (var ep in hostInstance.Description.Endpoints) {
        TraceFns.WriteLine(serviceName + " listening on " + ep.Address.ToString());
      };

      // Endpoints are logged first, so an empty list reaches this check with nothing printed.
      if (hostInstance.Description.Endpoints.Count == 0) {
        var msg = "Error: No endpoint addresses found for " + serviceName + ".";
        TraceFns.WriteLine(msg);
        throw new EntityServerException(msg);
      };
      return hostInstance;
    }


    /// <summary>
    /// Tries the given name, then EntityServerHost.DefaultServiceName (skipped when equal to the
    /// given name), then EntityServer's full type name, and returns the first one found in config,
    /// or null. For example, "Foo" not in config but the default name present returns the default
    /// name.
    /// </summary>
    private static String DefinedInConfig(String serviceName) {
      var isServiceDefined = ServiceModelFns.IsServiceDefinedInConfig(serviceName);
      if (isServiceDefined) {
        return serviceName;
      }
      if (String.Compare(serviceName,EntityServerHost.DefaultServiceName) != 0)  {
        isServiceDefined = ServiceModelFns.IsServiceDefinedInConfig(EntityServerHost.DefaultServiceName);
        if (isServiceDefined) {
          return EntityServerHost.DefaultServiceName;
        }
      }
      var entityServerName = typeof(EntityServer).FullName;
      isServiceDefined = ServiceModelFns.IsServiceDefinedInConfig(entityServerName);
      if (isServiceDefined) {
        return entityServerName;
      }
      return null;
    }
  }

  /// <summary>
  /// Holds the process-wide entity service host and optional policy host in static fields. The
  /// policy host is built from the entity host's addresses, so the entity host must start first.
  /// </summary>
  internal static class EntityServiceController {
    private static ServiceHost __serviceHost = null;
    private static ServiceHost __policyHost = null;
    private static Boolean __useConsole = false;

    /// <summary>
    /// __useConsole is set first so that messages written during startup honor it. The endpoint
    /// check runs after both hosts were started.
    /// </summary>
    public static void Start(Boolean pUseConsole) {
      __useConsole = pUseConsole;
      StartEntityService();
      StartPolicyService();


      foreach (var ep in __serviceHost.Description.Endpoints) {
        WriteMsg("EntityService listening on " + ep.Address.ToString());
      };

      if (__serviceHost.Description.Endpoints.Count == 0) {
        var msg = "Error: No endpoint addresses found for EntityService";
        WriteError(msg);
        throw new EntityServerException(msg);
      };

      if (__policyHost != null) {
        WriteMsg("Enabled policy retrieval for cross domain access");
      }
    }

    public static void Stop() {
      StopEntityService();
      StopPolicyService();
    }

    private static void StartEntityService() {
      List<Uri> baseAddresses = new List<Uri>();

      if (ServiceModelFns.IsServiceDefinedInConfig(EntityServiceHost.ServiceName)) {
        WriteMsg("Trying automatic configuration of EntityService using " + FensaFenConfig.ConfigFileName);
        var section = ServiceModelFns.GetServicesSection();
        if (section.Services[EntityServiceHost.ServiceName].Host.BaseAddresses.Count == 0) {
          baseAddresses.Add(new Uri(RemoteServiceFns.GetBaseAddress(EntityServiceHost.ServiceName)));
        };
      } else {

        WriteMsg("Trying programmatic configuration of EntityService using fensafen.configuration section");
        baseAddresses.Add(new Uri(RemoteServiceFns.GetBaseAddress(EntityServiceHost.ServiceName)));
      }         
      try {
        __serviceHost = new EntityServiceHost(baseAddresses.ToArray());
        __serviceHost.Open();
      } catch (Exception ex) {
        var msg = "Unable to start the EntityService.";
        WriteError(msg);
        TraceFns.WriteLine(ex.ToString());
        throw new EntityServerException(msg, ex, PersistenceOperation.Startup, PersistenceFailure.Security);

      }

    }

    /// <summary>
    /// The policy service starts only when the configured client type needs it. It is found by
    /// reflection in a separate web assembly, and if that assembly is missing or anything fails,
    /// startup continues without it and __policyHost stays null.
    /// </summary>
    private static void StartPolicyService() {
      // Only start policy service if Silverlight clients are supported
      if (!FensaFenConfig.Instance.ObjectServer.ServerSettings.SupportedClientApplicationType.SupportsSilverlight())
        return;

      Assembly asmWeb = ReflectionFns.GetAssembly(InternalFns.GetFensaFenAssemblyName("FensaFen.EntityModel.Web"));
      if (asmWeb == null) return;

      try {
        Type T = asmWeb.GetType("FensaFen.EntityModel.Server.PolicyHandlerService");
        MethodInfo mi = TypeFns.FindMethod(T, "Start", BindingFlags.Static | BindingFlags.Public, new Type[] { typeof(IList<Uri>), typeof(string) });
        // The policy host listens on the entity host's base addresses and is named after its
        // service description.
        __policyHost = mi.Invoke(null, new object[] { __serviceHost.BaseAddresses, __serviceHost.Description.Name }) as ServiceHost;
        __policyHost.Open();
      }
      catch (Exception ex) {
        TraceFns.WriteLine("PolicyHandlerService for Silverlight clients not started: " + ex.Message);
        __policyHost = null;
      }
    }

    /// <summary>
    /// Closes only an opened host, then disposes it and clears the field so that Start can run
    /// again.
    /// </summary>
    private static void StopEntityService() {
      if (__serviceHost != null) {
        if (__serviceHost.State == CommunicationState.Opened) { __serviceHost.Close(); }
        if (__serviceHost != null) { ((IDisposable)__serviceHost).Dispose(); }
        __serviceHost = null;
      }
    }

    private static void StopPolicyService() {
      if (__policyHost != null) {
        if (__policyHost.State == CommunicationState.Opened) { __policyHost.Close(); }
        if (__policyHost != null) { ((IDisposable)__policyHost).Dispose(); }
        __policyHost = null;
      }
    }

    /// <summary>
    /// Sends each message to trace and the event log, and to the console when Start asked for it.
    /// </summary>
    private static void WriteMsg(String msg) {
      TraceFns.WriteLine(msg);
      EventLogger.Write(msg);
      if (__useConsole) Console.WriteLine(msg);
    }

    private static void WriteError(String msg) {
      TraceFns.WriteLine(msg);
      EventLogger.WriteError(msg);
      if (__useConsole) Console.WriteLine(msg);
    }
  }
}

namespace FensaFen.EntityModel.Server {
  using System;
  using System.Collections.Generic;
  using System.ComponentModel.Composition;
  using System.ComponentModel.Composition.Hosting;
  using System.ComponentModel.Composition.Primitives;
  using System.Linq;
  using System.Transactions;
  using System.Security.Principal;
  using System.ServiceModel;
  using System.Security.Permissions;
  using System.ServiceModel.Description;
  using System.ServiceModel.Dispatcher;
  using System.ServiceModel.Channels;
  using System.Collections.ObjectModel;


  /// <summary>
  /// Implements one or more error handlers on a service and all its endpoints.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class ErrorBehaviorAttribute : Attribute, IServiceBehavior {
    /// <summary>
    /// Uses a fresh default activation context.
    /// </summary>
    public ErrorBehaviorAttribute(Type errorHandlerType) :
      this(errorHandlerType, new ErrorHandlerActivationContext()) {
    }

    public ErrorBehaviorAttribute(Type errorHandlerType, ErrorHandlerActivationContext context) {
      _errorHandlerType = errorHandlerType;
      _context = context;
    }

    #region IServiceBehavior Members

    /// <summary>
    /// Validate and AddBindingParameters do nothing; only dispatch behavior is changed.
    /// </summary>
    void IServiceBehavior.Validate(ServiceDescription description, ServiceHostBase serviceHostBase) {
    }

    void IServiceBehavior.AddBindingParameters(ServiceDescription description, ServiceHostBase serviceHostBase,
      Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) {
    }

    /// <summary>
    /// Creates one handler through a constructor that takes the activation context, and shares that
    /// single instance across every channel dispatcher. Activation failures become
    /// ArgumentException: MissingMethodException for the constructor and InvalidCastException for a
    /// type that is not an IErrorHandler.
    /// </summary>
    void IServiceBehavior.ApplyDispatchBehavior(
      ServiceDescription description, ServiceHostBase serviceHostBase) {
      IErrorHandler errorHandler;
      try {
        errorHandler = (IErrorHandler)Activator.CreateInstance(_errorHandlerType, _context);
      }
      catch (MissingMethodException e) {
        throw new ArgumentException("The errorHandlerType specified in the ErrorBehaviorAttribute constructor must have a public empty constructor.", e);
      }
      catch (InvalidCastException e) {
        throw new ArgumentException("The errorHandlerType specified in the ErrorBehaviorAttribute constructor must implement System.ServiceModel.Dispatcher.IErrorHandler.", e);
      }

      foreach (ChannelDispatcherBase channelDispatcherBase in serviceHostBase.ChannelDispatchers) {
        ChannelDispatcher channelDispatcher = channelDispatcherBase as ChannelDispatcher;
        channelDispatcher.ErrorHandlers.Add(errorHandler);
      }
    }

    #endregion

    /// <summary>
    /// Stored by the constructor and used only when the behavior is applied to the host.
    /// </summary>
    private readonly ErrorHandlerActivationContext _context;
    private readonly Type _errorHandlerType;
  }
}
