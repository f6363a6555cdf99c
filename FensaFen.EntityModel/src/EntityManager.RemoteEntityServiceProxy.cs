/*
 * Keeps one entity service proxy per service key. Each proxy is created on demand under a lock in
 * a static map and shared by all callers with that key. The generic base owns the WCF client:
 * Initialize keeps a channel that does not need aborting, and otherwise resolves the service name
 * from the configured service key and creates a new proxy. It hooks the proxy's Faulted event so
 * that a faulted client is dropped and rebuilt by the next Initialize. The concrete class forwards
 * contract calls to that client and turns connection failures into EntityServerConnectionException
 * messages that suggest likely causes.
 */
namespace FensaFen.EntityModel {
  using System;
  using System.Collections.Generic;
  using System.ServiceModel;

  using FensaFen.Core.Configuration;
  using FensaFen.Core;
  using FensaFen.EntityModel.WcfExtensions;

  internal abstract class RemoteEntityServiceProxyBase : IEntityServiceContract {

    protected const string __serviceName = "EntityService";

    /// <summary>
    /// Guarded by locking the dictionary itself; a null key is stored under the empty string.
    /// </summary>
    private static Dictionary<string, RemoteEntityServiceProxy> __serviceMap = new Dictionary<string, RemoteEntityServiceProxy>();

    internal static RemoteEntityServiceProxy GetInstance(string serviceKey) {
      // Null and empty keys share one entry. The proxy is still constructed with the original key,
      // so null reaches GetServiceKey and GetProxy unchanged.
      var mapKey = (serviceKey == null) ? String.Empty : serviceKey;
      lock (__serviceMap) {
        RemoteEntityServiceProxy rsp;
        if (__serviceMap.TryGetValue(mapKey, out rsp)) {
          return rsp;
        }
        
        rsp = new RemoteEntityServiceProxy(serviceKey);
        __serviceMap.Add(mapKey, rsp); 
        return rsp;
      }
    }

    public abstract void Initialize();

    public abstract void Reconnect();

    public abstract ServiceNameInfo GetEntityServerName(string dataSourceExtension, string compositionContextName);

    public abstract bool Ping();

    public abstract void CheckEntityServiceConnection(Exception exception);

    protected RemoteEntityServiceProxyBase(string serviceKey) {
      this.ServiceKey = serviceKey;
    }

    public string ServiceKey { get; private set; }

    public string ServiceUri { get; protected set; }

    /// <summary>
    /// When no URI has been set, this getter stores the default service name in ServiceUri. It then
    /// removes every "/sl", so "EntityService/sl" becomes "EntityService".
    /// </summary>
    public string BrowsableServiceUri {
      get {
        if (ServiceUri == null) {
          ServiceUri = RemoteEntityServiceProxyBase.__serviceName;
        }
        return ServiceUri.Replace("/sl", "");
      }
    }

  }
 
  internal abstract class RemoteEntityServiceProxyBase<TContract> : RemoteEntityServiceProxyBase where TContract : class {

    protected TContract _entityServiceClient;

    protected RemoteEntityServiceProxyBase(string serviceKey) : base(serviceKey) { }

    /// <summary>
    /// An existing client that AbortChannelIfNeeded reports as not needing abort is kept, and the
    /// method returns early. Only an aborted client, or one already cleared by Proxy_Faulted, leads
    /// to a new proxy.
    /// </summary>
    public override void Initialize() {
      // Clean up
      if (_entityServiceClient != null) {
        var lCob = _entityServiceClient as ICommunicationObject;
        if (ProxyExtensionFns.AbortChannelIfNeeded(lCob)) {
          RemoveFaultHandler();
          _entityServiceClient = null;
        } else {
          return;
        }
      }

      // Resolve the proper wcf service name
      string serviceUri;
      var oserver = FensaFenConfig.Instance.ObjectServer;
      ServiceKeyElement serviceKeyElement = oserver.GetServiceKey(base.ServiceKey, false);
      // With no configuration element for the key, the default "EntityService" name is used.
      var serviceName = (serviceKeyElement != null) ? serviceKeyElement.ServiceName : __serviceName;
      _entityServiceClient = WcfProxyFactory.GetProxy<TContract>(serviceName, base.ServiceKey, out serviceUri);
      AddFaultHandler();
      this.ServiceUri = serviceUri;
    }


    /// <summary>
    /// Any exception from the ping is swallowed, including one from a client already cleared by
    /// Proxy_Faulted, so Reconnect never throws; building a new client is left to Initialize.
    /// </summary>
    public override void Reconnect() {
      try {
        Ping();
      } catch {
      }
    }

    private void AddFaultHandler() {
      var lCob = _entityServiceClient as ICommunicationObject;
      if (lCob != null) {
        lCob.Faulted += new EventHandler(Proxy_Faulted);
      }
    }

    private void RemoveFaultHandler() {
      var lCob = _entityServiceClient as ICommunicationObject;
      if (lCob != null) {
        lCob.Faulted -= new EventHandler(Proxy_Faulted);
      }
    }

    /// <summary>
    /// Clearing the field makes the next Initialize skip cleanup and create a fresh client.
    /// </summary>
    private void Proxy_Faulted(object sender, EventArgs e) {
      RemoveFaultHandler();
      _entityServiceClient = null;
    }

    private static object __lockObject = new object();

  }


  
  internal class RemoteEntityServiceProxy : RemoteEntityServiceProxyBase<IEntityServiceContract> {

    internal RemoteEntityServiceProxy(string serviceKey) : base(serviceKey) { }

    /// <summary>
    /// Both calls go straight to the current client, so Initialize must have set it first.
    /// </summary>
    public override ServiceNameInfo GetEntityServerName(string dataSourceExtension, string compositionContextName) {
      return _entityServiceClient.GetEntityServerName(dataSourceExtension, compositionContextName);
    }

    public override bool Ping() {
      return _entityServiceClient.Ping();
    }

    /// <summary>
    /// Every path throws EntityServerConnectionException. The checks run from most to least
    /// specific: missing endpoint, service fault carrying ExceptionDetail, any message mentioning
    /// "the formatter", then a plain wrap of the message.
    /// </summary>
    public override void CheckEntityServiceConnection(Exception ex) {

      if (ex is EndpointNotFoundException) {
        string msg = 
              "There is no endpoint listening on " + ServiceUri
            + " that could accept calls from this application."
            + " To check if the service is running, open your internet browser and navigate to '"
            + this.BrowsableServiceUri + "'. If the service page shows errors, these should help diagnose"
            + " the problem with the service. If the service is running, then also make sure that the endpoint"
            + " bindings match between client and server, and that the server's ClientApplicationType is either 'WinClient'"
            + " or 'Both'.  Check the debug log files for more information.";
        throw new EntityServerConnectionException(msg, ex);
      }
      if (ex is FaultException<System.ServiceModel.ExceptionDetail>) {
        FaultException<System.ServiceModel.ExceptionDetail> lfe = ex as FaultException<System.ServiceModel.ExceptionDetail>;
        String msg;
        // Within a service fault, "the formatter" is read as the server using NDCS against a DCS
        // client; other faults pass on the server's own detail message.
        if (lfe.Message.IndexOf("the formatter", StringComparison.OrdinalIgnoreCase) >= 0) {
          msg = "The client and server are using different message serializers and cannot communicate."
                + " The server is using 'NDCS', while this application is using 'DCS'."
                + "  Check the 'useDCS' attribute on the ObjectServer element in the fensafen.configuration"
                + " in both config files."
                + "  The server will default to using 'NDCS' when the ClientApplicationType is 'WinClient'."
                + "  Check the debug log files for more information.";
        } else {
          msg = lfe.Detail.Message;
        }
        throw new EntityServerConnectionException(msg, ex);
      }

      // The same text outside a service fault is read as the reverse mismatch: a DCS server and an
      // NDCS client.
      if (ex.Message.IndexOf("the formatter", StringComparison.OrdinalIgnoreCase) >= 0) {
        String msg = "The client and server are using different message serializers and cannot communicate."
                + " The server is using 'DCS', while this application is using 'NDCS'."
                + "  Check the 'useDCS' attribute on the ObjectServer element in the fensafen.configuration"
                + " in both config files. Also check the debug log files for more information.";
        throw new EntityServerConnectionException(msg, ex);
      }

      throw new EntityServerConnectionException(ex.Message, ex);
    }

  }

}
