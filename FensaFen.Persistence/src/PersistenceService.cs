using System;

using System.Reflection;
using System.Runtime.Remoting.Lifetime;

using FensaFen.Util;

namespace FensaFen.Persistence {
  #region PersistenceService Class

  /// <summary>Interface for the services on the server tier</summary>
  public abstract class PersistenceService : MarshalByRefObject, IPersistenceService {
    #region Fields
    /// <summary>Default DbProviderFactory's server name</summary>
    protected const string DefaultServerName = "[DefaultServer]";
    /// <summary>Used to synchronize server creation</summary>
    protected static object msLockObject = new object();
    #endregion

    #region Static Methods

    /// <summary>Get a local instance of the PersistenceService</summary>
    public static IPersistenceService LocalInstance {
      get {
        var tech = FensaFenConfig.Instance.Remoting.CommunicationsTechnology;
        if(tech == CommunicationsTechnology.WCF) {
          // The WCF service type is loaded by name, so its assembly is needed only when WCF is
          // configured. Its public static LocalInstance property is read and cast to
          // PersistenceService.
          return (PersistenceService)InternalFns.GetFensaFenType(
            "FensaFen.Persistence.Wcf.WcfPersistenceService", true)
            .InvokeMember("LocalInstance", BindingFlags.Public 
            | BindingFlags.Static | BindingFlags.GetProperty, null, null, null);
        }

        return RemotingPersistenceService.LocalInstance;
      }
    }

    /// <summary>Get the current persistence service</summary>
    public static PersistenceServiceApplication PersistenceServiceApplication {
      get {
        return FensaFen.Persistence.PersistenceServiceApplication.Instance;
      }
    }

    /// <summary>Get the port for the current remote persistence service</summary>
    public static int Port {
      get { return FensaFenConfig.Instance.Remoting.ServerPort; }
    }

    /// <summary>Get the current remote persistence service name</summary>
    public static string ServiceName {
      get { return FensaFenConfig.Instance.Remoting.ServiceName; }
    }

    /// <summary>Get the current remote server base URL</summary>
    public static string RemoteBaseURL {
      get { return FensaFenConfig.Instance.Remoting.RemoteBaseUrl; }
    }

    /// <summary>Get the current remote server URL</summary>
    public static string RemoteServerURL {
      get {
        if(PersistenceService.Port == 0)
          return RemoteBaseURL + "/" + ServiceName;
        return String.Format("{0}:{1}/{2}", RemoteBaseURL, Port, ServiceName);
      }
    }

    /// <summary>Get the current remote server port</summary>
    public static string RemoteServerPort {
      // The port is always added here, even when it is 0.
      get { return String.Format("{0}:{1}", RemoteBaseURL, Port); }
    }

    /// <summary>Returns if remote persistence is enabled in config/settings</summary>
    public static bool RemotePersistenceEnabled {
      get { return FensaFenConfig.Instance.Remoting.RemotePersistenceEnabled; }
    }
    #endregion

    #region Public Methods

    #region Constructors
    /// <summary>PersistenceService constructor</summary>
    protected PersistenceService() {
      // ensure instance is created;
      var _ = FensaFenConfig.Instance;
      // only if remote persistance is enabled, check authorization
      if(RemotePersistenceEnabled)
        AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.BOS);

      // get user defined PersistenceServiceApplication, if any, and call OnServiceStartup
      PersistenceServiceApplication.OnServiceStartup(null, new ServiceStartupEventArgs(FensaFenConfig.Instance));
    }

    /// <summary>PersistenceService destructor</summary>
    ~PersistenceService() {
      // get the user defined PersistenceServiceApplication, if any, and call OnServiceShutdown
      PersistenceServiceApplication.OnServiceShutdown(null, EventArgs.Empty);
    }
    #endregion

    /// <summary>Ping the service</summary>
    public bool Ping() {
      // This serves only as a reachability check; any call that gets through returns true.
      return true;
    }
    #endregion

    #region Override Methods
    /// <summary>Keep MarshalByRefObject instances alive indefinitely</summary>
    public override object InitializeLifetimeService() {
      // Returning null gives the remoted object an infinite lease, so lease expiry never
      // disconnects it.
      return null;
    }
    #endregion

    #region IPersistenceService Methods
    /// <summary>Get a specific PersistenceServer instance</summary>
    /// <param name="pDataSourceExtensionName">Optional name of the data source extension</param>
    /// <returns>The IPersistenceServer instance</returns>
    /// <remarks>After calling this method, the caller must Login as normal.</remarks>
    public abstract IPersistenceServer GetPersistenceServer(string pDataSourceExtensionName);
    #endregion
  }
  #endregion
}
