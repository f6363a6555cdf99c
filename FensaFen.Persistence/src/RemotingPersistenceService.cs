using System;
using System.IO;
using System.Collections;  
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Messaging;
using FensaFen.Util;
using log4net;
using Garvinex.Cache;
using Garvinex.Cache.Internal;
using Garvinex.Server.SessionManagement.DB;
using Garvinex.NHEntities;
using Garvinex.NHEntities.DB;

namespace FensaFen.Persistence {
  /// <summary>
  /// This class is supplied to obtain instances of a remoting persistence service.
  /// This class's remoting clients establish connections to a remote object.
  /// This remote object is a remoting persistence service object.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Close attention must be paid to the type of the class you specify when establishing a
  /// connection to a remoting persistence service.  The type specified <b>must</b> be of type 
  /// RemotingPersistenceService to avoid problems.
  /// </para>
  /// </remarks>
  public class RemotingPersistenceService : PersistenceService {

    /// <summary>
    /// One server per data source extension on each service instance. A null or empty name shares
    /// the DefaultServerName entry.
    /// </summary>
    private Dictionary<string, IPersistenceServer> mPersistenceServerMap = new Dictionary<string, IPersistenceServer>();
    /// <summary>
    /// Both singletons are created lazily and replaced by Reconnect.
    /// </summary>
    private static IPersistenceService msLocalInstance;
    private static IPersistenceService msRemoteInstance;
    /// <summary>
    /// Set by whichever configuration path ran last. It is used by IsHosted and in connection error
    /// messages.
    /// </summary>
    private static string msRemoteAddress;

    private static ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    #region Constructors and Instance Methods

    /// <summary>
    /// Create a RemotingPersistenceService with a remote server.
    /// </summary>
    public RemotingPersistenceService() {
    }

    /// <summary>
    /// Get the LocalInstance of the RemotingPersistenceService instance.
    /// </summary>
    public static IPersistenceService LocalInstance {
      get {
        if (msLocalInstance != null) {
          return msLocalInstance;
        } else {
          try {
            lock (msLockObject) {
              msLocalInstance = new RemotingPersistenceService();
              return msLocalInstance;
            }
          } catch (PersistenceServerException pe) {
            Log.Warn(pe);
            throw;
          } catch (Exception e) {
            Log.Warn(e);
            throw new PersistenceServerException(e.Message, e);
          }
        }
      }
    }

    /// <summary>
    /// Get the RemoteInstance of the RemotingPersistenceService instance.
    /// </summary>
    public static IPersistenceService RemoteInstance {
      get {
        if (msRemoteInstance != null) {
          return msRemoteInstance;
        } else {
          try {
            // GetRemoteInstance already assigns msRemoteInstance while configuring. This
            // assignment stores the same value.
            msRemoteInstance = GetRemoteInstance();
            return msRemoteInstance;
          } catch (PersistenceServerException pe) {
            Log.Warn(pe);
            throw;
          } catch (Exception e) {
            Log.Warn(e);
            throw new PersistenceServerException(e.Message, e);
          }
        }
      }
    }

    /// <summary>
    /// Force re-initialization of this class.
    /// </summary>
    public static IPersistenceService Reconnect(bool pUsesRemoteService) {
      // Clears only the chosen singleton. The next access rebuilds it, which for the remote case
      // reruns the remoting configuration and the ping.
      if (pUsesRemoteService) {
        msRemoteInstance = null;
        return RemoteInstance;
      } else {
        msLocalInstance = null;
        return LocalInstance;
      }
    }

    /// <summary>
    /// Method for determining if a service exists and is active.
    /// Attempts to reach the server within a predefined interval.
    /// </summary>
    public static void CheckForServer() {
      FensaFenConfig.RemotingInfo remotingInfo = FensaFenConfig.Instance.Remoting;
      // A negative timeout skips detection entirely, while zero still pings.
      if (remotingInfo.ServerDetectTimeoutMilliseconds >= 0) {
        HttpFns.PingServer(
          RemoteServerPort,
          remotingInfo.ServerDetectTimeoutMilliseconds,
          remotingInfo.ProxyName,
          remotingInfo.ProxyPort,
          true
        );
      }
    }

    /// <summary>
    /// Makes a minimum call to the remote instance.
    /// </summary>
    /// <remarks>Does nothing if the remote instance has not been set up.</remarks>
    public static void Ping() {
      if (msRemoteInstance != null) {
        msRemoteInstance.Ping();
      }
    }


    #endregion

    #region PersistenceService methods

    public override IPersistenceServer GetPersistenceServer(string pDataSourceExtensionName) {
      string key = pDataSourceExtensionName;
      // The cache key falls back to DefaultServerName, but the server is still constructed with
      // the name as given, which may be null or empty.
      if (String.IsNullOrEmpty(pDataSourceExtensionName)) {
        key = DefaultServerName;
      }
      IPersistenceServer persistenceServer;
      if (mPersistenceServerMap.TryGetValue(key, out persistenceServer)) {
        return persistenceServer;
      } else {
        lock (msLockObject) {
          // The server type is loaded by name at run time and built with the extension name as its
          // constructor argument.
          persistenceServer = (IPersistenceServer)Activator.CreateInstance(FensaFen.Util.InternalFns.GetFensaFenType("FensaFen.Persistence.Server.PersistenceServer", true), pDataSourceExtensionName);
          mPersistenceServerMap[key] = persistenceServer;
          return persistenceServer;
        }
      }
    }

    #endregion

    #region Private methods

    private static IPersistenceService GetRemoteInstance() {
      lock (msLockObject) {
        // Settings in the config file take precedence. Programmatic setup runs only if the file is
        // absent or has no IPersistenceService client entry.
        string configFileName = FensaFenConfig.ConfigFileName;
        bool remotingConfigured = false;
        if (File.Exists(configFileName)) {
          remotingConfigured = ConfigFileRemotingConfiguration(configFileName);
        }
        if (!remotingConfigured) {
          ProgrammaticRemotingConfiguration();
        }
        if (IsHosted(msRemoteAddress)) {
          AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.IIS);
        }
        try  {
          CheckForServer();
          // Activator.GetObject makes no network call, so this ping is the first real contact with
          // the server. Failures are reported with the address.
          msRemoteInstance.Ping();
        } catch (Exception e) {
          Log.Error(e);
          throw new PersistenceServerException("Unable to connect to " + msRemoteAddress + ".  The server or internet connection may be down.", e);
        }
        return msRemoteInstance;
      }
    }

    private static bool IsHosted(string address) {
      // The comparison ignores case, so ".REM" also counts.
      if (address.EndsWith(".rem", StringComparison.InvariantCultureIgnoreCase)) {
        return true;
      }
      return false;
    }

    private static void ProgrammaticRemotingConfiguration() {
      // The client channel is registered only once per application domain. Later calls just
      // rebuild the proxy.
      if (ChannelServices.GetChannel("http client") == null) {
        // An empty port indicates that this client will not require a dedicated
        // channel to communicate to the server.  
        Hashtable properties = new Hashtable();
        properties.Add("port", 0);

        //Extract proxyName and proxyPort properties from application configuration file.
        string proxyName = FensaFenConfig.Instance.Remoting.ProxyName;
        // Proxy settings are added only when a proxy name is configured.
        if (!String.IsNullOrEmpty(proxyName)) {
          properties.Add("proxyName", proxyName);
          properties.Add("proxyPort", FensaFenConfig.Instance.Remoting.ProxyPort);
        }

        // Messages are binary-serialized first, and the result then passes through the compression
        // sink.
        IClientChannelSinkProvider sinkProvider = new BinaryClientFormatterSinkProvider();
        sinkProvider.Next = new CompressedClientChannelSinkProvider();
        // The false argument registers the channel without requiring security.
        ChannelServices.RegisterChannel(
          new HttpClientChannel(properties, sinkProvider),
          false
        );
      }

      msRemoteInstance = (IPersistenceService)Activator.GetObject(typeof(PersistenceService), RemoteServerURL);
      msRemoteAddress = RemoteServerURL;
    }

    private static bool ConfigFileRemotingConfiguration(string pConfigFileName) {
      bool foundPersistenceServiceType = false;

      // Configure is skipped when a channel named "http" already exists, so the file's channels
      // are not registered twice.
      if (ChannelServices.GetChannel("http") == null) {
        try {
          RemotingConfiguration.Configure(pConfigFileName, false);
        } catch (Exception e) {
          Log.Error(e);
          throw;
        }
      }

      // If several entries implement IPersistenceService, the URL of the last one wins.
      foreach (WellKnownClientTypeEntry wellKnownClientEntry in RemotingConfiguration.GetRegisteredWellKnownClientTypes()) {
        if (typeof(IPersistenceService).IsAssignableFrom(wellKnownClientEntry.ObjectType)) {
          foundPersistenceServiceType = true;
          msRemoteAddress = wellKnownClientEntry.ObjectUrl;
        }
      }

      if (!foundPersistenceServiceType) {
        Log.Info("PersistenceService not found in config file.");
        return false;
      }

      // When creating activators with RemoteInstance we must
      // let it cache the activators.  Creating an instance
      // of the class caches the activator
      msRemoteInstance = new RemotingPersistenceService();
      return true;
    }

    #endregion 
  }
}
