using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using FensaFen.Core;

namespace FensaFen.EntityModel.Server
{
  /// <summary>
  /// Manages subscriptions for client notification services.
  /// </summary>
  internal class NotificationServiceManager : INotificationManager
  {
    private const int CleanupInterval = 10 * 60 * 1000; // check every 10 minutes


    static Type[] ServerNotifyDelegateSignature = new[] {
      typeof(INotificationManager),
      typeof(EntityManager),
      typeof(object),
      typeof(object[])
    };

    #region ServerMethodInfo helper class

    /// <summary>
    /// Container class for information about a specific <see cref="ServerNotifyDelegate"/>-based method.
    /// </summary>
    private class ServerMethodInfo
    {
      private Guid mServiceKey;

      private ServerNotifyDelegate mServerDelegate;

      private List<SubscriberCallbackInfo> mSubscriberList;

      private NotificationThreadHelper mThreadHelper;

      /// <summary>
      /// Constructs a new ServerMethodInfo instance using the specified <see cref="ServerNotifyDelegate"/>.
      /// </summary>
      /// <param name="serverDelegate">The server delegate to associate with this instance.</param>
      public ServerMethodInfo(ServerNotifyDelegate serverDelegate)
      {
        mServiceKey = Guid.NewGuid();
        mServerDelegate = serverDelegate;
        mSubscriberList = new List<SubscriberCallbackInfo>();
        mThreadHelper = null;
      }

      /// <summary>
      /// Gets the ServiceKey associated with this instance.
      /// </summary>
      public Guid ServiceKey { get { return mServiceKey; } }

      /// <summary>
      /// Gets the ServerDelegate associated with this instance.
      /// </summary>
      public ServerNotifyDelegate ServerDelegate { get { return mServerDelegate; } }

      /// <summary>
      /// Gets or sets the list of subscribers subscribed to the server method.
      /// </summary>
      public List<SubscriberCallbackInfo> SubscriberList
      {
        get { return mSubscriberList; }
        set { mSubscriberList = value; }
      }

      /// <summary>
      /// Gets or sets the <see cref="NotificationThreadHelper"/> used to instantiate and manage the server delegate.
      /// </summary>
      public NotificationThreadHelper ThreadHelper
      {
        get { return mThreadHelper; }
        set { mThreadHelper = value; }
      }

      /// <summary>
      /// Locates a subscriber in the subscriber list.
      /// </summary>
      /// <param name="pCallback">Subscriber callback to locate.</param>
      /// <param name="pUserToken">User token to locate.</param>
      /// <returns>Located <see cref="SubscriberCallbackInfo"/>, or null if no subscriber found.</returns>
      public SubscriberCallbackInfo FindSubscriber(INotificationServiceCallback pCallback, object pUserToken)
      {
        int subscriberKey = SubscriberCallbackInfo.GetSubscriberKey(pCallback, pUserToken);
        SubscriberCallbackInfo sub = SubscriberList.Find((ci => ci.SubscriberKey == subscriberKey));
        return sub;
      }

      /// <summary>
      /// Locates all subscribers in the subscriber list with the specified callback.
      /// </summary>
      /// <param name="pCallback">Callback to locate.</param>
      /// <returns>List of subscriber callback info objects matching the callback value.</returns>
      public IList<SubscriberCallbackInfo> FindSubscribers(INotificationServiceCallback pCallback)
      {
        List<SubscriberCallbackInfo> subs = SubscriberList.FindAll(ci => ci.Callback == pCallback);
        return subs;
      }

    } // class ServerMethodInfo

    #endregion

    #region SubscriberCallbackInfo helper class

    /// <summary>
    /// Container class for information about a client subscriber.
    /// </summary>
    private class SubscriberCallbackInfo
    {
      private INotificationServiceCallback mCallback;
      private System.Security.Principal.IPrincipal mPrincipal;
      private SessionBundle mSessionBundle;
      private object mUserToken;
      private object[] mClientArgs;
      private Guid mServiceKey;

      /// <summary>
      /// Concatenates the hash codes for the specified callback object and user token object in order
      /// to provide a unique key for the subscriber.
      /// </summary>
      /// <param name="pCallback">Callback to use in uniqueness key.</param>
      /// <param name="pUserToken">User token to use in uniqueness key.</param>
      /// <returns>Hash code value.</returns>
      public static int GetSubscriberKey(INotificationServiceCallback pCallback, object pUserToken)
      {
        return pCallback.GetHashCode() ^ pUserToken.GetHashCode();
      }

      /// <summary>
      /// Gets the subscriber key associated with this instance.
      /// </summary>
      public int SubscriberKey
      {
        get
        {
          return GetSubscriberKey(mCallback, mUserToken);
        }
      }
      #region Public Properties

      /// <summary>
      /// Gets or sets the <see cref="INotificationServiceCallback"/> instance associated with this subscriber.
      /// </summary>
      public INotificationServiceCallback Callback
      {
        get { return mCallback; }
        set { mCallback = value; }
      }

      /// <summary>
      /// Gets or sets the <see cref="System.Security.Principal.IPrincipal"/> instance associated with this subscriber.
      /// </summary>
      public System.Security.Principal.IPrincipal Principal
      {
        get { return mPrincipal; }
        set { mPrincipal = value; }
      }

      /// <summary>
      /// Gets or sets the <see cref="FensaFen.EntityModel.SessionBundle"/> instance associated with this subscriber.
      /// </summary>
      public SessionBundle SessionBundle
      {
        get { return mSessionBundle; }
        set { mSessionBundle = value; }
      }

      /// <summary>
      /// Gets or sets the user token object value associated with this instance.
      /// </summary>
      public object UserToken
      {
        get { return mUserToken; }
        set { mUserToken = value; }
      }

      /// <summary>
      /// Gets or sets the client arguments value associated with this instance.
      /// </summary>
      public object[] ClientArguments
      {
        get { return mClientArgs; }
        set { mClientArgs = value; }
      }

      /// <summary>
      /// Gets or sets the ServiceKey value associated with this instance.
      /// </summary>
      public Guid ServiceKey
      {
        get { return mServiceKey; }
        set { mServiceKey = value; }
      }

      #endregion

      /// <summary>
      /// Converts this object into a <see cref="NotificationSubscriber"/> instance.
      /// </summary>
      /// <returns></returns>
      public NotificationSubscriber ToNotificationSubscriber()
      {
        return new NotificationSubscriber(mPrincipal, mUserToken, mClientArgs);
      }
    }

    #endregion

    private delegate void OnNotifyDelegate(
      INotificationServiceCallback callback, 
      object userToken, 
      object[] args); 

    private delegate void OnPingDelegate(INotificationServiceCallback callback); 


    private Dictionary<Guid, ServerMethodInfo> _serviceList;
    private Dictionary<INotificationServiceCallback, List<SubscriberCallbackInfo>> _callbackList; 
    private IEntityServer _entityServer;
    private System.Threading.Timer _timer;

    /// <summary>
    /// Constructs a new manager instance.
    /// </summary>
    public NotificationServiceManager(IEntityServer entityServer)
    {
      TraceFns.WriteLine("NotificationServiceManager started");
      _serviceList = new Dictionary<Guid, ServerMethodInfo>();
      _callbackList = new Dictionary<INotificationServiceCallback, List<SubscriberCallbackInfo>>(); 
      _entityServer = entityServer;
      _timer = new Timer(TimedCleanup, null, CleanupInterval, CleanupInterval); 
    }
    
    /// <summary>
    /// Subscribes to a notification service.
    /// </summary>
    /// <param name="sessionBundle">Session bundle of subscriber.</param>
    /// <param name="workstate">Workstate containing specifics about the subscribing.</param>
    public void Subscribe(SessionBundle sessionBundle, SubscribeWorkState workstate)
    {
      if (OperationContext.Current != null)
      {
        workstate.ServiceCallback = OperationContext.Current.GetCallbackChannel<INotificationServiceCallback>();
      }

      ServerNotifyDelegate del = null;
      try
      {
        del = ReflectionFns.GetDelegate<ServerNotifyDelegate>(workstate.ServiceTypeName,
          workstate.ServiceMethodName,
          ServerNotifyDelegateSignature);
      }
      catch (Exception ex)
      {
        throw new FensaFenException(
          String.Format("Unable to create the server delegate '{0}.{1}'", 
            workstate.ServiceTypeName, workstate.ServiceMethodName), ex);
      }

      // get the server method info
      ServerMethodInfo methodInfo;
      lock (((System.Collections.ICollection)_serviceList).SyncRoot)
      {
        methodInfo = GetServerMethodInfo(del);
        RegisterUser(methodInfo, sessionBundle, workstate.ServiceCallback, 
          workstate.UserToken, workstate.ClientArgs);
      }

      lock (methodInfo)
      {
        if (methodInfo.ThreadHelper == null)
        {
          var em = _entityServer.CreateServerEntityManager(null);
          methodInfo.ThreadHelper = new NotificationThreadHelper(methodInfo.ServiceKey, 
            this, del, em, null); 
          methodInfo.ThreadHelper.NotificationThreadCompleted += NotificationThreadCompleted;
          methodInfo.ThreadHelper.StartThread(); 
        }
      }
    }

    /// <summary>
    /// Unsubscribes from a notification service.
    /// </summary>
    /// <param name="workstate">Workstate containing specifics about the unsubscribing.</param>
    public void Unsubscribe(UnsubscribeWorkState workstate)
    {
      if (OperationContext.Current != null)
      {
        workstate.ServiceCallback = OperationContext.Current.GetCallbackChannel<INotificationServiceCallback>();
      }
      Unsubscribe(workstate.ServiceCallback, workstate.UserToken);
    }

    /// <summary>
    /// Unsubscribes from a notification service.
    /// </summary>
    /// <param name="callback">The object that was subscribed to the event, used as a key.</param>
    /// <param name="userToken">User supplied object that was streamed to the subscriber during subscription, and returned on the OnNotify callback.</param>
    private void Unsubscribe(INotificationServiceCallback callback, object userToken)
    {
      Guid? serviceKey = FindSubscribedService(callback, userToken);
      if (! serviceKey.HasValue) return;
      UnregisterUser(serviceKey.Value, callback, userToken); 
    }

    /// <summary>
    /// Sends notifications to all subscribers for the specified service.
    /// </summary>
    /// <param name="serviceKey">ServiceId of the service registering the notification.</param>
    /// <param name="serverArgs">Arguments passed by the service to its subscribers.</param>
    public void Send(Guid serviceKey, params object[] serverArgs)
    {
      ServerMethodInfo delInfo = null;
      lock (((System.Collections.ICollection)_serviceList).SyncRoot)
      {
        if (!_serviceList.TryGetValue(serviceKey, out delInfo)) return;
      }

      List<SubscriberCallbackInfo> subList = delInfo.SubscriberList;
      lock (((System.Collections.ICollection)subList).SyncRoot)
      {
        var doNotify = new OnNotifyDelegate(AsyncNotify);
        subList.ForEach((info) =>
          {
            // we will never close this handle...but it will go away 
            //  when the callback object is released
            doNotify.BeginInvoke(info.Callback, info.UserToken, serverArgs, AsyncNotifyComplete, doNotify);
          });
      }

    }

    /// <summary>
    /// Sends notifications to the specified subscriber for the specified service.
    /// </summary>
    /// <param name="serviceKey">ServiceId of the service registering the notification.</param>
    /// <param name="subscriber">Client subscriber.</param>
    /// <param name="serverArgs">Arguments passed by service to its subscribers.</param>
    public void Send(Guid serviceKey, NotificationSubscriber subscriber, params object[] serverArgs)
    {
      ServerMethodInfo delInfo = null;
      lock (((System.Collections.ICollection)_serviceList).SyncRoot)
      {
        if (!_serviceList.TryGetValue(serviceKey, out delInfo)) return;
      }

      List<SubscriberCallbackInfo> subList = delInfo.SubscriberList;
      SubscriberCallbackInfo subInfo = null;
      lock (((System.Collections.ICollection)subList).SyncRoot)
      {
        subInfo = subList.Find(si => si.Principal.Equals(subscriber.Principal)
          && (si.UserToken.Equals(subscriber.UserToken)));
        if (subInfo != null)
        {
          var doNotify = new OnNotifyDelegate(AsyncNotify);
          doNotify.BeginInvoke(subInfo.Callback, subscriber.UserToken, serverArgs, AsyncNotifyComplete, doNotify);
        }
      }
    }

    /// <summary>
    /// Returns a list of notification subscribers for a specified service.
    /// </summary>
    /// <param name="serviceKey">ServiceId of the service registering the notification.</param>
    /// <returns></returns>
    public NotificationSubscriberCollection GetSubscribers(Guid serviceKey)
    {
      ServerMethodInfo delInfo = null;
      lock (((System.Collections.ICollection)_serviceList).SyncRoot)
      {
        _serviceList.TryGetValue(serviceKey, out delInfo);
      }

      if (delInfo == null)
      {
        return new NotificationSubscriberCollection(); 
      }
      
      List<SubscriberCallbackInfo> subList = delInfo.SubscriberList;

      NotificationSubscriberCollection subscribers;
      lock (((System.Collections.ICollection)subList).SyncRoot)
      {
        // return a List<NotificationSubscriber> instead of List<SubscriberCallbackInfo>...subscribers
        //  should not have to know about the callback channel to the server
        List<NotificationSubscriber> list = subList.ConvertAll(
          ci => ci.ToNotificationSubscriber());

        subscribers = new NotificationSubscriberCollection(list);

      }           
      return subscribers;

    }

    #region ServerMethodInfo & UserToken Methods

    private ServerMethodInfo GetServerMethodInfo(ServerNotifyDelegate serverDelegate)
    {
      lock (((System.Collections.ICollection)_serviceList).SyncRoot)
      {
        foreach (var pair in _serviceList)  // key, value pairs
        {
          if (pair.Value.ServerDelegate == serverDelegate)
          {
            return pair.Value;
          }
        }
        var methodInfo = new ServerMethodInfo(serverDelegate);
        _serviceList.Add(methodInfo.ServiceKey, methodInfo);
        return methodInfo; 
      }
    }

    private Guid? FindSubscribedService(INotificationServiceCallback callback, object userToken)
    {
      SubscriberCallbackInfo subInfo = null; 
      lock (((System.Collections.ICollection)_callbackList).SyncRoot)
      {
        List<SubscriberCallbackInfo> subList = null;
        if (!_callbackList.TryGetValue(callback, out subList))
          return null;

        subInfo = subList.Find(ci => ci.UserToken.Equals(userToken));
      }

      if (subInfo == null) return null;
      return subInfo.ServiceKey; 
    }

    private void RegisterUser(ServerMethodInfo delegateInfo, SessionBundle sessionBundle,
      INotificationServiceCallback serviceCallback, object userToken, object[] clientArgs)
    {
      SubscriberCallbackInfo subInfo; 
      lock (((System.Collections.ICollection)delegateInfo.SubscriberList).SyncRoot)
      {
        subInfo = delegateInfo.FindSubscriber(serviceCallback, userToken);

        if (subInfo != null) return;  // already exists

        subInfo = new SubscriberCallbackInfo();
        subInfo.Callback = serviceCallback;
        subInfo.Principal = sessionBundle.Principal;
        subInfo.UserToken = userToken;
        subInfo.ClientArguments = clientArgs;
        subInfo.ServiceKey = delegateInfo.ServiceKey; 

        // as defined by subscriber...will return in OnNotify callback
        delegateInfo.SubscriberList.Add(subInfo);
        lock (((System.Collections.ICollection)_callbackList).SyncRoot)
        {
          List<SubscriberCallbackInfo> callbackSubscribers = null;
          if (_callbackList.TryGetValue(serviceCallback, out callbackSubscribers))
          {
            callbackSubscribers.Add(subInfo);
          }
          else
          {
            callbackSubscribers = new List<SubscriberCallbackInfo>();
            callbackSubscribers.Add(subInfo);
            _callbackList.Add(serviceCallback, callbackSubscribers);
          }
        }

      } // lock
      TraceFns.WriteLine("New user registered for " + delegateInfo.ServerDelegate.Method.Name); 
    }

    private void UnregisterUser(Guid serviceKey, INotificationServiceCallback callback, object userToken)
    {
      SubscriberCallbackInfo subInfo = null; 
      ServerMethodInfo methodInfo = null; 
      lock (((System.Collections.ICollection)_serviceList).SyncRoot)
      {
        if (!_serviceList.TryGetValue(serviceKey, out methodInfo))
        {
          return;
        }
        lock (((System.Collections.ICollection)methodInfo.SubscriberList).SyncRoot)
        {
          subInfo = methodInfo.FindSubscriber(callback, userToken);
          if (subInfo == null) return;
          methodInfo.SubscriberList.Remove(subInfo); 
        }

        lock (((System.Collections.ICollection)_callbackList).SyncRoot)
        {
          List<SubscriberCallbackInfo> subList = null; 
          if (!_callbackList.TryGetValue(callback, out subList))
          {
            return; 
          }
          subList.Remove(subInfo);
          if (subList.Count == 0)
          {
            _callbackList.Remove(callback); 
          }
        }
      }
      TraceFns.WriteLine("User unregistered from " + methodInfo.ServerDelegate.Method.Name); 

      if (methodInfo.SubscriberList.Count == 0)
      {
        StopService(methodInfo.ServiceKey); 
      }

    }

    private void StopService(Guid serviceKey)
    {
      ServerMethodInfo delInfo = null;
      lock (((System.Collections.ICollection)_serviceList).SyncRoot)
      {
        if (!_serviceList.TryGetValue(serviceKey, out delInfo)) return;
        if (delInfo.SubscriberList.Count > 0) return;

        _serviceList.Remove(serviceKey);
      }
      delInfo.ThreadHelper.NotificationThreadCompleted -= NotificationThreadCompleted;
      delInfo.ThreadHelper.StopThread();
    }

    private void AsyncNotify(INotificationServiceCallback callback, 
      object userToken, object[] serverArgs)
    {
      try
      {
        callback.OnNotify(userToken, serverArgs);
      }
      catch (Exception ex)
      {
        TraceFns.WriteLine("Removing subscriber after error " + ex.Message);
        Unsubscribe(callback, userToken);
      }
    }

    private void AsyncNotifyComplete(IAsyncResult ar)
    {
      try
      {
        var del = (OnNotifyDelegate) ar.AsyncState;
        del.EndInvoke(ar); 
      }
      catch (Exception ex)
      {
        TraceFns.WriteLine(ex.Message);  
      }
    }

    private void NotificationThreadCompleted(object sender, 
      NotificationThreadCompletedEventArgs e)
    {
      lock (((System.Collections.ICollection)_serviceList).SyncRoot)
      {
        ServerMethodInfo methodInfo;

        // we might receive duplicate events for the same
        // thread if a subscriber restarted registration with the
        // service manager...so we can safely ignore them
        if (!_serviceList.TryGetValue(e.ServiceId, out methodInfo)) return; 

        TraceFns.WriteLine("Server method completed: " + methodInfo.ServerDelegate.Method.Name);

        methodInfo.ThreadHelper.NotificationThreadCompleted -= NotificationThreadCompleted; 
        foreach (var sub in methodInfo.SubscriberList.ToList())
        {
          // will modify the subscriber list...
          UnregisterUser(e.ServiceId, sub.Callback, sub.UserToken); 
        }

        _serviceList.Remove(e.ServiceId);

      }
    }
    #endregion

    private void TimedCleanup(object state)
    {
      TraceFns.WriteLine("Starting inactive subscriber cleanup");

      var del = new OnPingDelegate(AsyncPing); 
      INotificationServiceCallback[] callbacks;
      lock (((System.Collections.ICollection)_callbackList).SyncRoot)
      {
        callbacks = new INotificationServiceCallback[_callbackList.Count];
        _callbackList.Keys.CopyTo(callbacks, 0); 
      }
      foreach (var callback in callbacks)
      {
        del.BeginInvoke(callback, AsyncPingComplete, del); 
      }

    }

    private void AsyncPing(INotificationServiceCallback callback)
    {
      try
      {
        callback.Ping();
      }
      catch (Exception ex)
      {
        TraceFns.WriteLine("Removing callback after ping error " + ex.Message);
        List<SubscriberCallbackInfo> subList;
        if (! _callbackList.TryGetValue(callback, out subList)) return;

        // get a copy of the subscriber list for this callback
        SubscriberCallbackInfo[] subList2 = null;
        lock (((System.Collections.ICollection) _callbackList).SyncRoot)
        {
          subList2 = new SubscriberCallbackInfo[subList.Count]; 
          subList.CopyTo(subList2);
        }

        // unsubscribe each one in turn
        foreach (var subInfo in subList2)
        {
          UnregisterUser(subInfo.ServiceKey, callback, subInfo.UserToken);                 
        }
      }
    }

    private void AsyncPingComplete(IAsyncResult ar)
    {
      try
      {
        var del = (OnPingDelegate)ar.AsyncState;
        del.EndInvoke(ar);
      }
      catch (Exception ex)
      {
        TraceFns.WriteLine(ex.Message);
      }
    }


  }
}
