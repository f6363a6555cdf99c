namespace FensaFen.Persistence.Wcf {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using System.ServiceModel;
  using FensaFen.Util;

  /// <summary>See <see cref="IWcfPersistenceService"/>.</summary>
  /// 
  [ServiceBehavior(
    Name                     = "PersistenceService",
    Namespace                = "http://fensafen.com/persistence",
    ConfigurationName        = "PersistenceService",
    InstanceContextMode      = InstanceContextMode.Single,
    ConcurrencyMode          = ConcurrencyMode.Multiple, 
    IncludeExceptionDetailInFaults = true)]
  public class WcfPersistenceService : PersistenceService, IWcfPersistenceService {

    #region Ctor

    /// <summary>
    /// Create a PersistenceService that uses WCF.
    /// </summary>
    public WcfPersistenceService() {
      msLocalInstance = this;
    }
  
    /// <summary>
    /// Closes the hosts opened for each data source extension; called when the service stops.
    /// </summary>
    internal void CloseHosts() {
      lock (msLockObject) {
        foreach (ServiceHost host in mPersistenceServerHostMap.Values) {
          ((ICommunicationObject)host).Close();
        }
      }
    }

    #endregion

    #region Local

    private static IWcfPersistenceService msLocalInstance;
    /// <summary>
    /// Return a local, in-process instance of the PersistenceService.
    /// </summary>
    public static IWcfPersistenceService LocalInstance {
      get {
        if (msLocalInstance != null) return msLocalInstance;
        try {
          lock (msLockObject) {
            new WcfPersistenceService();
            TraceFns.WriteLine("Created local PersistenceService");
            return msLocalInstance;
          }
        }
        catch (PersistenceServerException) {
          throw;
        }
        catch (Exception ex) {
          throw new PersistenceServerException(ex.Message, ex);
        }
      }
    }
    #endregion

    #region Remote

    private static IWcfPersistenceService msRemoteInstance;
    /// <summary>
    /// Return a remote instance of the PersistenceService.
    /// </summary>
    public static IWcfPersistenceService RemoteInstance {
      get {
        if (msRemoteInstance is ICommunicationObject) {
          if (((ICommunicationObject)msRemoteInstance).State == CommunicationState.Opened) 
            return msRemoteInstance;
          AbortChannel();
          // let it recreate below
        }
        try {
          msRemoteInstance = GetRemoteInstance();
          return msRemoteInstance;
        }
        catch (PersistenceServerException) {
          throw;
        }
        catch (Exception ex) {
          throw new PersistenceServerException(ex.Message, ex);
        }
      }
    }

    /// <summary>
    /// Reestablish the connection to the PersistenceService;
    /// Intended for use after network connectivity issues.
    /// </summary>
    /// <param name="pUsesRemoteService">Boolean flag indicating whether remote instance should be established.</param>
    public static IWcfPersistenceService Reconnect(bool pUsesRemoteService) {
      if (pUsesRemoteService) {
        AbortChannel();
        return RemoteInstance;
      }
      else {
        msLocalInstance = null;
        return LocalInstance;
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private static IWcfPersistenceService GetRemoteInstance() {
      lock (msLockObject) {
        msRemoteInstance = WcfPersistenceServiceConfigurator.Proxy.Create();
        var addrString = WcfPersistenceServiceConfigurator.Proxy.RemoteAddress;
        if (IsHosted(addrString)) {
          AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.IIS);
        }
        try {
          msRemoteInstance.Ping();
        }
        catch (Exception ex) {
          TraceFns.WriteLine("Unable to connect to " + addrString);
          TraceFns.WriteLine(ex.ToString());
          throw new PersistenceServerException("Unable to connect to " + addrString + ".  The server or internet connection may be down.", ex);
        }
        return msRemoteInstance;
      }
    }
    private const string HostedServiceExtension = ".svc";
    private static bool IsHosted(string address) {
      if (address.EndsWith(HostedServiceExtension, StringComparison.InvariantCultureIgnoreCase)) return true;
      return false;
    }

    private static void AbortChannel() {
      if (!(msRemoteInstance is ICommunicationObject)) return;
      try {
        ((ICommunicationObject)msRemoteInstance).Abort();
      }
      catch {
      }
      msRemoteInstance = null;
    }

    #endregion
    #region PersistenceServer/Host map

    private Dictionary<string, IWcfPersistenceServer> mPersistenceServerMap = new Dictionary<string, IWcfPersistenceServer>();
    private Dictionary<string, ServiceHost> mPersistenceServerHostMap = new Dictionary<string, ServiceHost>();
    #endregion

    #region IPersistenceService Members

    public override IPersistenceServer GetPersistenceServer(string pDataSourceExtensionName) {

      IWcfPersistenceServer persistenceServer;
      lock (msLockObject) {
        if (!mPersistenceServerMap.TryGetValue(pDataSourceExtensionName, out persistenceServer)) {
          persistenceServer = new WcfPersistenceServer(pDataSourceExtensionName);
          mPersistenceServerMap[pDataSourceExtensionName] = persistenceServer;
        }
      }
      return persistenceServer;
    }

    // this is ALWAYS called within the Persistence Service.
    // It is invoked by request from the Proxy.
    public string GetPersistenceServerName(string pDataSourceExtensionName) {

      // name string shared by host; see below
      var persistenceServerName =
        "PersistenceServer" +
        (pDataSourceExtensionName.Length > 0 ? "_" + pDataSourceExtensionName : "");

      // not typical; PersistenceServer is available as a hosted service
      if (IsHosted())
        return GetHostedPersistenceServer(persistenceServerName);

      // Normal startup.
      // Configfile indicates a not-hosted service (and uses the file to do it)
      // Are we running an endpoint for this extension?
      ServiceHost host;
      // serialize all requests for a host ... 
      lock (msLockObject) {
        if (mPersistenceServerHostMap.TryGetValue(pDataSourceExtensionName, out host)
          && (host.State == CommunicationState.Opened))
          return persistenceServerName; // reuse it

        // create dynamically a service for this extension ...
        var ps = GetPersistenceServer(pDataSourceExtensionName) as IWcfPersistenceServer;
        host = WcfPersistenceServerConfigurator.Service.Start(ps, persistenceServerName);
        mPersistenceServerHostMap[pDataSourceExtensionName] = host;
      }
      return persistenceServerName;
    }

    private bool IsHosted() {
      return OperationContext.Current.Channel.LocalAddress.Uri.AbsoluteUri.EndsWith(HostedServiceExtension);
    }

    // NOTE: IIS cannot create dynamically http services.  It has to
    // be in the config file or a '.svc' file must be created.
    // But because all extension PSs are in one service, we could
    // start one here if needed ...
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private string GetHostedPersistenceServer(string pServiceName) {

      string newServiceName = pServiceName + HostedServiceExtension;
      var segments = OperationContext.Current.Channel.LocalAddress.Uri.Segments;
      string serviceAddress =
        String.Format("{0}{1}",
                      String.Join("", segments, 0, segments.Length - 1),
                      newServiceName);

      try {
        ServiceHostingEnvironment.EnsureServiceAvailable(serviceAddress);
      } catch (Exception ex) {
        throw new PersistenceServerException(
          String.Format("Unable to start {0} service", newServiceName), ex);
      }
      return serviceAddress;
    }

    #endregion
  }
}
