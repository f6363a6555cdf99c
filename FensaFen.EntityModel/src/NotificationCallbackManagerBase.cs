/*
 * Tracks client subscriptions to a notification service by user token and runs each subscriber's
 * callback on the synchronization context captured when the manager was built. Subscribe records
 * the work state, then asks the lazily created service proxy, supplied by the subclass through
 * GetNotificationServiceCore, to subscribe, removing the record again if that fails. OnNotify
 * looks up the token and posts the client action; Unsubscribe removes the token and closes the
 * channel through CloseChannelCore once no subscriptions remain. The callback dictionary and proxy
 * creation are guarded by one static lock shared by all instances.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using FensaFen.Core;
using System.Threading;


namespace FensaFen.EntityModel {

  /// <summary>
  /// Implements the callback interface itself so an in-process server can call OnNotify directly.
  /// </summary>
  internal abstract class NotificationCallbackManagerBase : INotificationCallbackManager, INotificationServiceCallback {
    /// <summary>
    /// Static, so every manager instance in the process shares this one lock.
    /// </summary>
    private static object _lock = new object();
    private SynchronizationContext _synchronizationContext;
    /// <summary>
    /// Keyed by each work state's UserToken; Subscribe rejects a token already present.
    /// </summary>
    private Dictionary<object, SubscribeWorkState> _callbackList;

    protected abstract INotificationService GetNotificationServiceCore();
    protected abstract void CloseChannelCore();

    public NotificationCallbackManagerBase(IEntityServerContract entityServer, string serviceUri, string serviceKey) {
      _callbackList = new Dictionary<object, SubscribeWorkState>();

      EntityServer = entityServer;
      // A non-empty URI counts as a remote server; the subscription's ServiceCallback is then left
      // null, otherwise the manager passes itself.
      IsRemoteServer = !string.IsNullOrEmpty(serviceUri);
      EntityServerUri = serviceUri;
      ServiceKey = serviceKey;
      // Captured here so OnNotify can post to the thread that created the manager; without a
      // context a plain one posts to the thread pool.
      _synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();

    }

    protected INotificationService PushProxy { get; set; }

    protected IEntityServerContract EntityServer { get; private set; }
    protected string EntityServerUri { get; private set; }
    protected bool IsRemoteServer { get; private set; }

    protected string ServiceKey { get; private set; }

    public void Dispose() {
      CloseChannel();
    }

    public void Initialize() {
      GetNotificationService();
    }

    /// <summary>
    /// A repeated token throws ArgumentException before anything is registered; any failure after
    /// registration removes the token, so the same token can be retried, and communication failures
    /// are wrapped in FensaFenException.
    /// </summary>
    public void Subscribe(SessionBundle sessionBundle, SubscribeWorkState workstate) {
      if (_callbackList.ContainsKey(workstate.UserToken)) {
        throw new System.ArgumentException("A callback has already been registered with this token.");
      }

      lock (_lock) {
        _callbackList.Add(workstate.UserToken, workstate);
      }

      workstate.ServiceCallback = IsRemoteServer ?
        (INotificationServiceCallback)null :
        (INotificationServiceCallback)this;

      try {
        GetNotificationService().Subscribe(sessionBundle, workstate);
      } catch (CommunicationException commE) {
        RemoveCallback(workstate.UserToken);
        throw new FensaFenException("Unable to subscribe to service.  Make sure the EntityServer is listening for INotificationService operations.", commE);
      } catch (System.Exception) {
        RemoveCallback(workstate.UserToken);
        throw;
      }
    }

    public void Unsubscribe(UnsubscribeWorkState workstate) {
      // The token is removed before the service is told, so notifications arriving in between find
      // no entry in OnNotify and are dropped.
      RemoveCallback(workstate.UserToken);

      workstate.ServiceCallback = IsRemoteServer ?
        (INotificationServiceCallback)null :
        (INotificationServiceCallback)this;

      GetNotificationService().Unsubscribe(workstate);
      lock (_lock) {
        if (_callbackList.Count == 0) {
          CloseChannel();
        }
      }
    }

    private void RemoveCallback(object userToken) {
      lock (_lock) {
        _callbackList.Remove(userToken);
      }
    }

    // called from service
    public void OnNotify(object userToken, params object[] serverArgs) {
      SubscribeWorkState workState = null;
      bool found;
      lock (_lock) {
        found = _callbackList.TryGetValue(userToken, out workState);
      }
      if (found) {
        // NOTE: operation appears to be expected to run on the Dispatch UI thread that initiated the subscription.
        // So we capture this in the ctor and use it here. Each post sets its own arguments.
        _synchronizationContext.Post(s => {
          // Locking the work state stops two posts for one subscription from interleaving the
          // ServiceArgs write and the client action.
          lock (workState) {
            workState.ServiceArgs = serverArgs;
            NotifyPostCallback(workState);
          }
        }, null);
      }
    }

    private void NotifyPostCallback(object args) {
      var workState = args as SubscribeWorkState;
      var queryOp = workState.ClientAction;
      // Builds the operation handed to the client from the ServiceArgs just stored on the work
      // state.
      var notifyArgs = workState.ToSubscriptionOperation();

      queryOp(notifyArgs);
    }

    public void Ping() {
    }

    private INotificationService GetNotificationService() {
      // Checked outside the lock to skip locking once the proxy exists, and again inside so two
      // racing threads don't both create one.
      if (PushProxy == null) {
        lock (_lock) {
          if (PushProxy == null) {
            PushProxy = GetNotificationServiceCore();
          }
        }
      }
      return PushProxy;
    }

    private void CloseChannel() {
      CloseChannelCore();
    }
  }
}
