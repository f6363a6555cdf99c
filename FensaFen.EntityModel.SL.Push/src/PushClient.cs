/*
 * Wraps a duplex notification proxy and offers blocking Subscribe and Unsubscribe built on its
 * Begin/End pairs. The proxy is built on the synchronization context captured at construction.
 * Every read of Proxy, including one triggered by a Faulted event, rebuilds the proxy whenever
 * AbortChannelIfNeeded returns true. CloseChannel closes an open channel and drops the proxy.
 */
using System;
using System.ServiceModel;
using System.Threading;
using FensaFen.Core;
using FensaFen.EntityModel.WcfExtensions;

namespace FensaFen.EntityModel {
  internal class PushClient : INotificationService {
    private string _entityServerUri;
    private INotificationServiceCallback _callback;
    private INotificationServiceAsync _proxy;
    private SynchronizationContext _synchronizationContext;

    public PushClient(string entityServerUri, INotificationServiceCallback callback) {
      _entityServerUri = entityServerUri;
      _callback = callback;
      _synchronizationContext = SynchronizationContext.Current;
      Initialize(null);
    }

    public void Subscribe(SessionBundle sessionBundle, SubscribeWorkState workstate) {
      var proxy = Proxy;
      // Calling End right after Begin blocks the caller until the service call completes, and End
      // rethrows any failure from that call.
      var asyncResult = proxy.BeginSubscribe(sessionBundle, workstate, null, null);
      proxy.EndSubscribe(asyncResult);
    }

    public void Unsubscribe(UnsubscribeWorkState workstate) {
      var proxy = Proxy;
      var asyncResult = proxy.BeginUnsubscribe(workstate, null, null);
      proxy.EndUnsubscribe(asyncResult);
    }

    private void Initialize(object dummy) {
      // Off the captured context, proxy creation is marshalled there with Send, which blocks until
      // it finishes; on that context the proxy is built directly.
      if(_synchronizationContext != SynchronizationContext.Current) {
        _synchronizationContext.Send(Initialize, null);
        return;
      }
      _proxy = PushProxyFactory.GetProxy<INotificationServiceAsync, INotificationServiceCallback>(_entityServerUri, _callback);
      ((ICommunicationObject)_proxy).Faulted += NotificationServiceProxy_Faulted;
    }

    private INotificationServiceAsync Proxy {
      get {
        ICommunicationObject commObj = _proxy as ICommunicationObject;
        // When the channel was aborted, the old Faulted handler is detached and a new proxy is
        // built, so the caller gets the fresh one.
        if (commObj.AbortChannelIfNeeded()) {
          if(commObj != null)
            commObj.Faulted -= NotificationServiceProxy_Faulted;
          Initialize(null);
        }
        return _proxy;
      }
    }

    private void NotificationServiceProxy_Faulted(object sender, EventArgs e) {
      TraceFns.WriteLine("Notification service proxy faulted");
      // Reading Proxy is what replaces the faulted channel; the value itself is unused.
      var dummy = Proxy;
    }

    public void CloseChannel() {
      ICommunicationObject commObj = _proxy as ICommunicationObject;
      if(commObj == null)
        return;
      try {
        // Only an open channel is closed gracefully; close errors are swallowed so the handler is
        // still detached and the proxy cleared.
        if(commObj.State == CommunicationState.Opened) {
          commObj.EndClose(commObj.BeginClose(null, null));
        }
      } catch {
      }
      commObj.Faulted -= NotificationServiceProxy_Faulted;
      _proxy = null;
    }
  }
}
