/*
 * Manages a single cached WCF client for the entity service contract. Initialize reuses the
 * current client unless it needs aborting; otherwise it builds a new one from the configured
 * service name, or the default name, and hooks its Faulted event. A fault unhooks and drops the
 * client, so the next Initialize recreates it. Reconnect just pings and ignores any failure.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Description;
using FensaFen.Core;
using FensaFen.EntityModel.WcfExtensions;

namespace FensaFen.EntityModel {
  /// <summary>
  ///   Provides core proxy functionality required for WCF based communications.
  /// </summary>
  internal abstract class RemoteEntityServiceProxyBase<TContract> : RemoteEntityServiceProxyBase
    where TContract : class {


    #region Public methods
    
    public override void Initialize() {
      // Correct proxy still ok
      if (_entityServiceClient != null) {
        ICommunicationObject client = _entityServiceClient as ICommunicationObject;
        // On a true result the old client is unhooked and discarded, and a new one is built below.
        if (client.AbortChannelIfNeeded()) {
          RemoveFaultHandler();
          _entityServiceClient = null;
        } else {
          return;
        }
      }

      // Only creation runs under the lock; the reuse check above runs outside it.
      lock (__lockObject) {
        
        string uri = null;
        var entityServiceName = FensaFenConfig.Instance.ObjectServer.ServiceName;
        // An empty configured name falls back to the default service name.
        if (String.IsNullOrEmpty(entityServiceName)) { entityServiceName = __serviceName; }
        _entityServiceClient = WcfProxyFactory.GetProxy<TContract>(entityServiceName, out uri);
        AddFaultHandler();
        this.ServiceUri = uri;
      }
    }
    /// <summary>
    /// Any failure from Ping is swallowed, so Reconnect does not throw on a failed ping.
    /// </summary>
    public override void Reconnect() {
      try {
        Ping();
      } catch {
      }
    }
    #endregion // Public methods

    #region Private methods


    private void AddFaultHandler() {
      var proxy = _entityServiceClient as ICommunicationObject;
      if (proxy != null) { proxy.Faulted += new EventHandler(Proxy_Faulted); }
    }

    private void RemoveFaultHandler() {
      var proxy = _entityServiceClient as ICommunicationObject;
      if (proxy != null) { proxy.Faulted -= new EventHandler(Proxy_Faulted); }
    }

    private void Proxy_Faulted(object sender, EventArgs e) {
      RemoveFaultHandler();
      // Mark as being broken
      // We remove the _entityServiceClient so that the service will be recreated on the next usage
      _entityServiceClient = null;
    }
    #endregion // Private methods

    #region Private/protected fields
    private static object __lockObject = new Object();
    protected TContract _entityServiceClient;

    #endregion
}
}
