/*
 * Tracks client subscriptions keyed by user token and passes server notifications back to each
 * subscriber's action. Subscribe records the work state before calling the notification service,
 * which is obtained lazily through GetNotificationServiceCore. If that call throws, Subscribe
 * removes the entry again. Server pushes arrive at OnNotify, which looks up the state and posts
 * the client action to the synchronization context captured at construction. Unsubscribe closes
 * the channel once no subscriptions remain.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  internal abstract class NotificationCallbackManagerBase : INotificationCallbackManager, INotificationServiceCallback, IDisposable {
    private SynchronizationContext _synchronizationContext;
    private Dictionary<object, SubscribeWorkState> _callbackList;

    #region Constructor and Lifecycle members

    public NotificationCallbackManagerBase(IEntityServerContract entityServer, string serviceUri) {
      _callbackList = new Dictionary<object, SubscribeWorkState>();
      EntityServer = entityServer;
      IsRemoteServer = !String.IsNullOrEmpty(serviceUri);
      EntityServerUri = serviceUri;
      // OnNotify posts client callbacks here, so subscribers run on the thread that built the
      // manager, which is the UI thread when it is built there, or on the thread pool otherwise.
      _synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    public void Dispose() {
      CloseChannel();
    }

    #endregion

    #region Abstract Members

    protected abstract INotificationService GetNotificationServiceCore();
    protected abstract void CloseChannelCore();

    #endregion

    #region Notification Proxy

    public void Initialize() {
      GetNotificationService();
    }

    #endregion

    #region Subscribe/Unsubscribe Methods

    public void Subscribe(SessionBundle sessionBundle, SubscribeWorkState workstate) {
      // Duplicate tokens are rejected because the dictionary maps each token to exactly one work
      // state.
      if (_callbackList.ContainsKey(workstate.UserToken))
        throw new ArgumentException("A callback has already been registered with this token.");

      lock (_lock) {
        _callbackList.Add(workstate.UserToken, workstate);
      }

      // For a remote server the work state carries no direct callback; otherwise this manager is
      // attached as the callback.
      workstate.ServiceCallback = IsRemoteServer ? null : this;

      try {
        GetNotificationService().Subscribe(sessionBundle, workstate);
      } catch (CommunicationException commEx) {
        // Undoing the registration means a failed subscribe leaves no entry, so the same token can
        // be tried again; communication failures are wrapped, other exceptions are rethrown
        // unchanged.
        RemoveCallback(workstate.UserToken);
        throw new FensaFenException("Unable to subscribe to service.  Make sure the EntityServer is listening for INotificationService operations.", commEx);
      } catch (Exception) {
        RemoveCallback(workstate.UserToken);
        throw;
      }
    }

    public void Unsubscribe(UnsubscribeWorkState workstate) {
      // The entry is removed before the service call, so a notification that arrives during
      // unsubscribe finds no state and OnNotify ignores it.
      RemoveCallback(workstate.UserToken);
      workstate.ServiceCallback = IsRemoteServer ? null : this;
      GetNotificationService().Unsubscribe(workstate);

      lock (_lock) {
        // The channel is closed only once the last token is gone, so other subscriptions sharing
        // it stay alive.
        if (_callbackList.Count == 0)
          CloseChannel();
      }
    }

    private void RemoveCallback(object userToken) {
      lock(_lock)
        _callbackList.Remove(userToken);
    }

    #endregion

    #region INotificationServiceCallback Members

    public void OnNotify(object userToken, params object[] serverArgs) {
      SubscribeWorkState state = null;
      bool found;
      lock (_lock)
        found = _callbackList.TryGetValue(userToken, out state);
      if (found) {
        // The action runs later on the captured context; locking the state stops another
        // notification for the same token from replacing ServiceArgs while the operation is built
        // from it.
        _synchronizationContext.Post(s => {
          lock (state) {
            state.ServiceArgs = serverArgs;
            NotifyPostCallback(state);
          }
        }, null);
      }
    }

    /// <summary>
    /// Builds the subscription operation from the work state's current ServiceArgs and hands it to
    /// the client action.
    /// </summary>
    void NotifyPostCallback(object args) {
      var state = args as SubscribeWorkState;
      var clientAction = state.ClientAction;
      var subscriptionArgs = state.ToSubscriptionOperation();
      clientAction(subscriptionArgs);
    }

    #endregion

    #region Service Methods

    public void Ping() {
    }

    #endregion

    protected INotificationService PushProxy { get; set; }

    /// <summary>
    /// The proxy is created at most once: the outer check skips the lock on later calls, and the
    /// inner check stops two threads that both saw null from each creating a proxy.
    /// </summary>
    private INotificationService GetNotificationService() {
      if (PushProxy == null)  // double check
        lock (_lock) {
          if (PushProxy == null)  // double check
            PushProxy = GetNotificationServiceCore();
        }

      return PushProxy;
    }


    private void CloseChannel() {
      CloseChannelCore();
    }

    #region Private Fields

    /// <summary>
    /// Static, so every manager instance shares this one lock for its callback list and proxy
    /// creation.
    /// </summary>
    static Object _lock = new Object();

    protected IEntityServerContract EntityServer { get; private set; }
    protected String EntityServerUri { get; private set; }
    protected Boolean IsRemoteServer { get; private set; }

    #endregion
  }
}
