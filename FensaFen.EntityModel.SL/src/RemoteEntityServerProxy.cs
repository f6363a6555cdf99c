using System;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Threading;
using FensaFen.Core;
using FensaFen.EntityModel.WcfExtensions;

namespace FensaFen.EntityModel {
  internal class RemoteEntityServerProxy : RemoteEntityServerProxyBase {

    #region  Ctor, dtor

    public RemoteEntityServerProxy(string dataSourceExtension, String compositionContextName)
      : base(dataSourceExtension, compositionContextName) {
      // Captured on the creating thread, normally the UI thread, for later reconnects.
      _syncContext = SynchronizationContext.Current;
    }
    #endregion

    #region Public methods


    protected internal override IEntityServerContract GetEntityServer() {
      // The client is created lazily once and reused; ServiceUri is set from it for the callback
      // manager.
      if (_entityServerClient == null) {
        _entityServerClient = new EntityServerClient(_serviceName);
        this.ServiceUri = _entityServerClient.ServiceUri;
      }
      return _entityServerClient;
    }

    protected override void ForceReconnect() {
      // The Silverlight thread which creates WCF proxy will free the underlying channel as part of finalization.
      // This finalization will fail if the main page of the SL app has been dismissed by the user (unusual, but possible).
      // When this happens, an exception is thrown from within the finalizer - resulting in the failure of the app as the finalizer is 
      // running on its own thread.
      // This is addressed by reconnections initiated by non-UI threads being forwarded to the UI thread.
      if (_syncContext != null && _syncContext != SynchronizationContext.Current) {
        // The service proxy is pinged from the calling thread before the server client is rebuilt
        // on the captured thread.
        RemoteEntityServiceProxyBase.Instance.Reconnect();

        // Send blocks until the UI thread has run the reconnect, so the retry uses the new
        // channel.
        _syncContext.Send(d => {
            lock (__lockObject) {
              _entityServerClient.Reconnect();
            }
        }, null);

      } else {

        _entityServerClient.Reconnect();
      }
    }

    #endregion

    #region Private/protected fields

    private EntityServerClient _entityServerClient;
    #endregion
   
  }
}
