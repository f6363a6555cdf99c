using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using FensaFen.Util;
using FensaFen.Persistence;
using FensaFen.Persistence.Internal;

namespace FensaFen.Persistence.Wcf {
  /// <summary>
  /// Class which manages clients that are subscribed to server methods.
  /// </summary>
  public class NotificationServiceManager : INotificationManager {

    private static Type[] ServerNotifyDelegateSignature = new Type[] {
      typeof(INotificationManager),
      typeof(PersistenceManager),
      typeof(object),
      typeof(object[]),
    };

    private Dictionary<Guid, ServerMethodInfo> mServiceList;
    private Dictionary<INotificationServiceCallback, List<SubscriberCallbackInfo>> mCallbackList;
    private IPersistenceServerInternal mPersistenceServer;
    // Interval in milliseconds that stale clients/connections will be removed
    private const int CleanupInterval = (60000 * 10);
    private System.Threading.Timer mTimer;

    /// <summary>
    /// NotificationServiceManager constructor
    /// </summary>
    /// <param name="pPersistenceServer">Instance of the PersistenceServer</param>
    public NotificationServiceManager(IPersistenceServer pPersistenceServer) {
      TraceFns.WriteLine("NotificationServiceManager started");

      mServiceList = new Dictionary<Guid, ServerMethodInfo>();
      mCallbackList = new Dictionary<INotificationServiceCallback, List<SubscriberCallbackInfo>>();
      mPersistenceServer = pPersistenceServer as IPersistenceServerInternal;

      // Create the timer that will cleanup connections on the server that are no longer valid.
      mTimer = new System.Threading.Timer(TimedCleanup, null, CleanupInterval, CleanupInterval);
    }

    ///<inheritdoc cref="INotificationService.Subscribe"/>
    public void Subscribe(INotificationServiceCallback pCallback, SessionBundle pSessionBundle, 
                          string pTypeName, string pMethodName, object pUserToken, params object[] pClientArgs) {

      // If the WCF context is not null then the callback object is null.  This module cannot cache
      // a reference to the callback because Silverlight will deadlock on subsequent InvokeService calls.
      if (OperationContext.Current != null) { 
        pCallback = OperationContext.Current.GetCallbackChannel<INotificationServiceCallback>();
      }

      ServerNotifyDelegate serverDelegate = null;
      try {
        // Get a reference to the server delegate
        serverDelegate = ReflectionFns.GetDelegate<ServerNotifyDelegate>(
                          pTypeName, pMethodName, ServerNotifyDelegateSignature);
      }
      catch (Exception e) {
        throw new FensaFenException("Unable to create the server delegate", e);
      }

      // Get or create the ServerMethodInfo object which contributs to list of callbacks
      // interested in a particular service.  (identified by a ServiceKey).
      ServerMethodInfo delegateInfo = GetServerMethodInfo(serverDelegate);

      // Register this user to recieve notifications
      RegisterUser(delegateInfo, pCallback, pSessionBundle, pUserToken, pClientArgs);

      // Acquire a lock for the ServerMethodInfo object as we manage the thread
      lock (delegateInfo) {
        if (delegateInfo.ThreadHelper == null) {
          PersistenceManager manager = mPersistenceServer.GetPersistenceManager(null);
          delegateInfo.ThreadHelper = 
            new NotificationThreadHelper(delegateInfo.ServiceKey, this, serverDelegate, manager, null);
          // Hookup the events so that we'll be notified when the server method completes or errors
          delegateInfo.ThreadHelper.NotificationThreadCompleted += NotificationThreadCompleted;

          // Create a new thread so that we can manage it and abort it at will
          delegateInfo.ThreadHelper.StartThread();
        }
      }
    }

    ///<inheritdoc cref="INotificationService.Unsubscribe"/>
    public void Unsubscribe(INotificationServiceCallback pCallback, object pUserToken) {
      // If the WCF context is not null then the callback object is null.  This module cannot cache
      // a reference to the callback because Silverlight will deadlock on subsequent InvokeService calls.
      if (OperationContext.Current != null) { 
        pCallback = OperationContext.Current.GetCallbackChannel<INotificationServiceCallback>();
      }

      // Find the GUID for the serverdelegate associated with this user callback
      Guid? serviceKey = FindSubscribedService(pCallback, pUserToken);
      if (!serviceKey.HasValue)
        return;

      // Remove this user from the subscriber list, stop the thread if there are no subscribers,
      // and remove the ServerDelegateInfo object completely if the thread has been stopped.
      UnregisterUser(serviceKey.Value, pCallback, pUserToken);
    }

    ///<inheritdoc cref="INotificationService.Send"/>
    public void Send(Guid pServiceKey, params object[] pServerArgs) {

      ServerMethodInfo serverMethodInfo = null;
      if (!mServiceList.TryGetValue(pServiceKey, out serverMethodInfo))
        return;

      List<SubscriberCallbackInfo> subscriberList = serverMethodInfo.SubscriberList;

      OnNotifyDelegate doNotify = new OnNotifyDelegate(AsyncNotify);
      lock (((System.Collections.ICollection)subscriberList).SyncRoot) {
        subscriberList.ForEach(info => {
          doNotify.BeginInvoke(info.Callback, info.UserToken, pServerArgs, AsyncNotifyComplete, doNotify);
        });
      }
    }

    ///<inheritdoc cref="INotificationService.Send"/>
    public void Send(Guid pServiceKey, NotificationSubscriber pSubscriber, params object[] pServerArgs) {

      ServerMethodInfo serverMethodInfo = null;
      if (!mServiceList.TryGetValue(pServiceKey, out serverMethodInfo))
        return;

      List<SubscriberCallbackInfo> subscriberList = serverMethodInfo.SubscriberList;
      SubscriberCallbackInfo callbackInfo = null;

      lock (((System.Collections.ICollection)subscriberList).SyncRoot) {
        callbackInfo = subscriberList.Find(si => {
          return si.Principal.Equals(pSubscriber.Principal)
                 && si.UserToken.Equals(pSubscriber.UserToken);
        });

        // If we find the subscriber then begin the notification
        if (callbackInfo != null) {
          OnNotifyDelegate doNotify = new OnNotifyDelegate(AsyncNotify);
          doNotify.BeginInvoke(callbackInfo.Callback, callbackInfo.UserToken, pServerArgs, AsyncNotifyComplete, doNotify);
        }
      }
    }

    ///<inheritdoc cref="INotificationService.GetSubscribers" />
    public NotificationSubscriberCollection GetSubscribers(Guid pServiceKey) {
      ServerMethodInfo serverMethodInfo = null;
      if (!mServiceList.TryGetValue(pServiceKey, out serverMethodInfo))
        return new NotificationSubscriberCollection();

      List<SubscriberCallbackInfo> subscriberList = serverMethodInfo.SubscriberList;
      lock (((System.Collections.ICollection)subscriberList).SyncRoot) {
        var list = subscriberList.ConvertAll(ci => {
          return ci.ToNotificationSubscriber();
        });

        return new NotificationSubscriberCollection(list);
      }
    }

    /// <summary>
    /// Uses the passed in delegate to find the corresponding ServerMethodInfo object.  If
    /// one can't be found, then it creates a new one.
    /// </summary>
    /// <param name="pDelegate"></param>
    /// <returns></returns>
    private ServerMethodInfo GetServerMethodInfo(ServerNotifyDelegate pDelegate) {
      lock (((System.Collections.ICollection)mServiceList).SyncRoot) {
        // Find the serverMethodInfo object associated with the incoming delegate
        foreach (KeyValuePair<Guid, ServerMethodInfo> kvp in mServiceList) {
          if (kvp.Value.ServerDelegate == pDelegate)
            return kvp.Value;
        }

        // We didn't find it, so create a new entry and return it
        ServerMethodInfo delegateInfo = new ServerMethodInfo(pDelegate);
        mServiceList.Add(delegateInfo.ServiceKey, delegateInfo);
        return delegateInfo;
      }
    }

    /// <summary>
    /// Finds the key of the service that the callback subscribed to with the given user token.
    /// Returns null if there is no such subscription.
    /// </summary>
    /// <param name="pCallback"></param>
    /// <param name="pUserToken"></param>
    /// <returns></returns>
    private Guid? FindSubscribedService(INotificationServiceCallback pCallback, object pUserToken) {
      SubscriberCallbackInfo callbackInfo = null;

      lock (((System.Collections.ICollection)mCallbackList).SyncRoot) {
        List<SubscriberCallbackInfo> callbackList = null;
        if (!mCallbackList.TryGetValue(pCallback, out callbackList))
          return null;

        callbackInfo =
          callbackList.Find(ci => ci.UserToken.Equals(pUserToken));
      }

      if (callbackInfo == null)
        return null;
      else
        return callbackInfo.ServiceKey;
    }

    /// <summary>
    /// Subscribes the current user.
    /// </summary>
    /// <param name="pDelegateInfo"></param>
    /// <param name="pCallback"></param>
    /// <param name="pSessionBundle"></param>
    /// <param name="pUserToken"></param>
    /// <param name="pClientArgs"></param>
    private void RegisterUser(ServerMethodInfo pDelegateInfo, INotificationServiceCallback pCallback,
                              SessionBundle pSessionBundle, object pUserToken, object[] pClientArgs) {

      SubscriberCallbackInfo callbackInfo1;
      lock (((System.Collections.ICollection)pDelegateInfo.SubscriberList).SyncRoot) {
        callbackInfo1 = pDelegateInfo.FindSubscriber(pCallback, pUserToken);
        if (callbackInfo1 != null)
          return;

        callbackInfo1 = new SubscriberCallbackInfo();
        callbackInfo1.Callback = pCallback;
        callbackInfo1.Principal = mPersistenceServer.GetPrincipal(pSessionBundle);
        callbackInfo1.UserToken = pUserToken;
        callbackInfo1.ClientArguments = pClientArgs;
        callbackInfo1.ServiceKey = pDelegateInfo.ServiceKey;

        pDelegateInfo.SubscriberList.Add(callbackInfo1);

        // Also add a separate list so that we can easily find who we need to cleanup when
        // a user disconnects.
        lock (((System.Collections.ICollection)mCallbackList).SyncRoot) {
          List<SubscriberCallbackInfo> callbackList = null;
          if  (mCallbackList.TryGetValue(pCallback, out callbackList)) {
            callbackList.Add(callbackInfo1);
          }
          else {
            callbackList = new List<SubscriberCallbackInfo>();
            callbackList.Add(callbackInfo1);
            mCallbackList.Add(pCallback, callbackList);
          }
        }
      }

      TraceFns.WriteLine("New user registered for " + pDelegateInfo.ServerDelegate.Method.Name);
    }

    /// <summary>
    /// Unregisters the user.  If there are no remaining subscribers for this service 
    /// then it stops the thread.
    /// </summary>
    /// <param name="pServiceKey"></param>
    /// <param name="pCallback"></param>
    /// <param name="pUserToken"></param>
    private void UnregisterUser(Guid pServiceKey, INotificationServiceCallback pCallback, object pUserToken) {
      SubscriberCallbackInfo callbackInfo = null;
      ServerMethodInfo delegateInfo = null;

      lock (((System.Collections.ICollection)mServiceList).SyncRoot) {
        if (!mServiceList.TryGetValue(pServiceKey, out delegateInfo))
          return;

        // Look for subscriber in subscriber list
        callbackInfo = delegateInfo.FindSubscriber(pCallback, pUserToken);
        if (callbackInfo == null)
          return;

        // Remove subscriber from the service subscriber list
        lock (((System.Collections.ICollection)delegateInfo.SubscriberList).SyncRoot) {
          delegateInfo.SubscriberList.Remove(callbackInfo);
        }

        lock (((System.Collections.ICollection)mCallbackList).SyncRoot) {
          // Remove from the callback list
          List<SubscriberCallbackInfo> callbackList;
          if (!mCallbackList.TryGetValue(pCallback, out callbackList))
            return;

          callbackList.Remove(callbackInfo);
          if (callbackList.Count == 0) {
            mCallbackList.Remove(pCallback);
          }
        }
      }

      TraceFns.WriteLine("User unregistered from " + delegateInfo.ServerDelegate.Method.Name);

      // If the thread can be stopped, stop it.  It will clean up when it ends.
      if (delegateInfo.SubscriberList.Count == 0)
        StopService(delegateInfo.ServiceKey);
    }

    /// <summary>
    /// Checks to see if a service can be stopped; if so it stops it.
    /// </summary>
    /// <param name="pServiceKey"></param>
    private void StopService(Guid pServiceKey) {
      lock (((System.Collections.ICollection)mServiceList).SyncRoot) {
        ServerMethodInfo serverMethodInfo = null;
        if (!mServiceList.TryGetValue(pServiceKey, out serverMethodInfo))
          return;

        serverMethodInfo.ThreadHelper.StopThread();
      }
    }

    private delegate void OnNotifyDelegate(INotificationServiceCallback pCallback, object pUserToken, object[] pArgs);

    /// <summary>
    /// Notify sent from server.
    /// </summary>
    /// <param name="pCallback"></param>
    /// <param name="pUserToken"></param>
    /// <param name="pArgs"></param>
    private void AsyncNotify(INotificationServiceCallback pCallback, object pUserToken, object[] pArgs) {
      try {
        pCallback.OnNotify(pUserToken, pArgs);
      }
      catch (Exception e) {
        TraceFns.WriteLine("Removing subscriber after error " + e.Message);
        // If we got an error (which means no one is probably there) then 
        // unsubscribe so that we can stop the service if nothing else is using it.
        this.Unsubscribe(pCallback, pUserToken);
      }
    }

    private void AsyncNotifyComplete(IAsyncResult ar) {
      try {
        OnNotifyDelegate doNotify = ar.AsyncState as OnNotifyDelegate;
        doNotify.EndInvoke(ar);
      }
      catch (Exception e) {
        TraceFns.WriteLine(e.Message);
      }
    }

    private void NotificationThreadCompleted(object sender, NotificationThreadCompletedEventArgs e) {
      ServerMethodInfo serverMethodInfo = null;

      lock (((System.Collections.ICollection)mServiceList).SyncRoot) {
        if (!mServiceList.TryGetValue(e.ServiceId, out serverMethodInfo)) {
          return;
        }

        TraceFns.WriteLine("Server method completed: " + serverMethodInfo.ServerDelegate.Method.Name);

        // Unsubscribe everyone
        serverMethodInfo.ThreadHelper.NotificationThreadCompleted -= NotificationThreadCompleted;
        foreach (SubscriberCallbackInfo info in new IterIsolate(serverMethodInfo.SubscriberList)) {
          UnregisterUser(e.ServiceId, info.Callback, info.UserToken);
        }

        mServiceList.Remove(e.ServiceId);
      }
    }

    /// <summary>
    /// Function executed by the timer; removes connections to clients that have gone away.
    /// </summary>
    private void TimedCleanup(object state) {

      // Create a copy of the list instead of locking it while we enum
      INotificationServiceCallback[] tempArray;
      lock (((System.Collections.ICollection)mCallbackList).SyncRoot) {
        tempArray = new INotificationServiceCallback[mCallbackList.Count];
        mCallbackList.Keys.CopyTo(tempArray, 0);
      }

      OnPingDelegate doPing = new OnPingDelegate(AsyncPing);
      foreach (INotificationServiceCallback callback in tempArray) {
        doPing.BeginInvoke(callback, AsyncPingComplete, doPing);
      }
    }

    private delegate void OnPingDelegate(INotificationServiceCallback pCallback);
    private void AsyncPing(INotificationServiceCallback pCallback) {
      try {
        pCallback.Ping();
      }
      catch (Exception e) {
        TraceFns.WriteLine("Removing callback after ping error " + e.Message);
        // If we got an error (which means no one is probably there) then 
        // unsubscribe so that we can stop the service if nothing else is using it.

        // Find the list of subscribers associated with this callback
        List<SubscriberCallbackInfo> tempList;
        if (!mCallbackList.TryGetValue(pCallback, out tempList))
          return;

        SubscriberCallbackInfo[] subscriberList = null;
        lock (((System.Collections.ICollection)mCallbackList).SyncRoot) {
          // Copy that list so we don't modify the enumerator while we're looping
          subscriberList = new SubscriberCallbackInfo[tempList.Count];
          tempList.CopyTo(subscriberList);
        }

        // Unregister all of the users
        foreach(SubscriberCallbackInfo info in subscriberList) {
          UnregisterUser(info.ServiceKey, pCallback, info.UserToken);
        }
      }
    }

    private void AsyncPingComplete(IAsyncResult ar) {
      try {
        OnPingDelegate doPing = ar.AsyncState as OnPingDelegate;
        doPing.EndInvoke(ar);
      }
      catch (Exception e) {
        TraceFns.WriteLine(e.Message);
      }
    }

    /// <summary>
    /// Class which represents info about the service.
    /// </summary>
    private class ServerMethodInfo {
      private Guid mServiceKey;
      private ServerNotifyDelegate mServerDelegate;
      private List<SubscriberCallbackInfo> mSubscriberList;
      private NotificationThreadHelper mThreadHelper;

      public ServerMethodInfo(ServerNotifyDelegate pDelegate) {
        mServiceKey = Guid.NewGuid();
        mServerDelegate = pDelegate;
        mSubscriberList = new List<SubscriberCallbackInfo>();
        mThreadHelper = null;
      }

      public Guid ServiceKey {
        get { return mServiceKey; }
      }
      public ServerNotifyDelegate ServerDelegate {
        get { return mServerDelegate; }
      }
      public List<SubscriberCallbackInfo> SubscriberList {
        get { return mSubscriberList; }
        set { mSubscriberList = value; }
      }
      /// <summary>
      /// Gets/Sets the helper that runs the server method on its own thread.
      /// </summary>
      public NotificationThreadHelper ThreadHelper {
        get { return mThreadHelper; }
        set { mThreadHelper = value; }
      }

      public SubscriberCallbackInfo FindSubscriber(INotificationServiceCallback pCallback, object pUserToken) {
        int subscriberKey = SubscriberCallbackInfo.GetSubscriberKey(pCallback, pUserToken);
        return this.SubscriberList.Find(ci => {
          return ci.SubscriberKey == subscriberKey;
        });
      }

      public IList<SubscriberCallbackInfo> FindSubscribers(INotificationServiceCallback pCallback) {
        return this.SubscriberList.FindAll(ci => {
          return ci.Callback == pCallback;
        });
      }
    }

    /// <summary>
    /// Class which represents callback info of the user.
    /// </summary>
    private class SubscriberCallbackInfo {
      private INotificationServiceCallback mCallback;
      private IPrincipal mPrincipal;
      private SessionBundle mSessionBundle;
      private object mUserToken;
      private object[] mClientArgs;
      private Guid mServiceKey;

      public static int GetSubscriberKey(INotificationServiceCallback pCallback, object pUserToken) {
        return pCallback.GetHashCode() ^ pUserToken.GetHashCode();
      }
      public int SubscriberKey {
        get { return GetSubscriberKey(mCallback, mUserToken); }
      }
      public INotificationServiceCallback Callback {
        get { return mCallback; }
        set { mCallback = value; }
      }
      public IPrincipal Principal {
        get { return mPrincipal; }
        set { mPrincipal = value; }
      }
      public SessionBundle SessionBundle {
        get { return mSessionBundle; }
        set { mSessionBundle = value; }
      }
      public object UserToken {
        get { return mUserToken; }
        set { mUserToken = value; }
      }
      public object[] ClientArguments {
        get { return mClientArgs; }
        set { mClientArgs = value; }
      }
      public Guid ServiceKey {
        get { return mServiceKey; }
        set { mServiceKey = value; }
      }

      public NotificationSubscriber ToNotificationSubscriber() {
        return new NotificationSubscriber(mPrincipal, mUserToken, mClientArgs);
      }
    }

  }
}
