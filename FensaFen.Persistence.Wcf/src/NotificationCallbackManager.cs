using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using FensaFen.Util;

namespace FensaFen.Persistence.Wcf {
  /// <summary>
  /// Manages NotificationService for WCF clients
  /// </summary>
  internal class NotificationCallbackManager : INotificationServiceCallback, IDisposable {
    private static Type[] msClientDelegateSignature = new Type[] {
          typeof(object),
          typeof(object[])
        };

    private SynchronizationContext mSynchronizationContext;
    private Dictionary<object, ClientNotifyDelegate> mCallbackList;
    private string mDataSourceExtension;
    private bool mIsRemoteServer;
    private INotificationService mNotifyServiceClient;
    private IWcfPersistenceServer mPersistenceServer;

    public NotificationCallbackManager(IWcfPersistenceServer pPersistenceServer,
                                       string pDataSourcExtension, bool pIsRemoteServer) {

      mCallbackList = new Dictionary<object, ClientNotifyDelegate>();
      mPersistenceServer = pPersistenceServer;
      mDataSourceExtension = pDataSourcExtension;
      mIsRemoteServer = pIsRemoteServer;
      mSynchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    public void Dispose() {
      CloseChannel();
    }

    #region Subscribe

    /// <summary>
    /// Subscribes to the specified type/method.
    /// </summary>
    /// <param name="pSessionBundle">Session object used for permissions and caching</param>
    /// <param name="pServerTypeName">Type object method to begin executing</param>
    /// <param name="pServerMethodName">Name of the method to begin executing</param>
    /// <param name="pClientTypeName">Type object for the client delegate</param>
    /// <param name="pClientMethodName">Name of the client delegate method to invoke when a notification occurs</param>
    /// <param name="pUserToken">Object token used to match a particular subscribe call</param>
    /// <param name="pClientArgs">Optional params passed by the client to the server notification method</param>
    public void Subscribe(SessionBundle pSessionBundle, string pServerTypeName, string pServerMethodName,
                          string pClientTypeName, string pClientMethodName,
                          object pUserToken, params object[] pClientArgs) {
      
      // Find the client delegate
      ClientNotifyDelegate clientDelegate =
        ReflectionFns.GetDelegate<ClientNotifyDelegate>(pClientTypeName, pClientMethodName, msClientDelegateSignature);
      
      if (clientDelegate == null) {
        throw new ArgumentException("The Client Delegate method cannot be found.");
      }

      Subscribe(pSessionBundle, pServerTypeName, pServerMethodName, clientDelegate, pUserToken, pClientArgs);
    }

    /// <summary>
    /// Subscribes to the specified type/method.
    /// </summary>
    /// <param name="pSessionBundle">Session object used for permissions and caching</param>
    /// <param name="pServerTypeName">Type object method to begin executing</param>
    /// <param name="pServerMethodName">Name of the method to begin executing</param>
    /// <param name="pClientDelegate">Client delegate to invoke when a notification occurs</param>
    /// <param name="pUserToken">Object token used to match a particular subscribe call</param>
    /// <param name="pClientArgs">Optional params passed by the client to the server notification method</param>
    public void Subscribe(SessionBundle pSessionBundle, string pServerTypeName, string pServerMethodName,
                          ClientNotifyDelegate pClientDelegate,
                          object pUserToken, params object[] pClientArgs) {

      if (pUserToken != null) {
        // Check that an object hasn't already been registered with the same user token
        if (mCallbackList.ContainsKey(pUserToken)) {
          throw new ArgumentException("A callback has already been registered with this token.");
        }
      }
      else {
        pUserToken = Guid.NewGuid();
      }

      // If we're on the client, then the callback should be null.  The proxy will automatically take
      // care of generating a callback.  If we're in a local server scenario then we need to pass "this"
      // as the callback so that duplex communication will work correctly.
      INotificationServiceCallback callback = mIsRemoteServer ? null : this;

      // Subscribe with a null value so that we automactially get a duplex callback.
      try {
        GetNotificationService().Subscribe(callback,
              pSessionBundle, pServerTypeName, pServerMethodName, pUserToken, pClientArgs);
        mCallbackList.Add(pUserToken, pClientDelegate);
      }
      catch (CommunicationException e) {
        TraceFns.WriteLine(e.ToString());
        throw new FensaFenException("Unable to subscribe to service.  Make sure the PersistenceServer is listening for INotificationService operations.");
      }
      catch (Exception e) {
        TraceFns.WriteLine(e.ToString());
        throw;
      }
    } 

    #endregion

    #region Unsubscribe

    /// <summary>
    /// Unsubscribes from a service.
    /// </summary>
    /// <param name="pUserToken">Object token used to match a particular subscribe call</param>
    public void Unsubscribe(object pUserToken) {
      mCallbackList.Remove(pUserToken);

      // If we're on the client, then the callback should be null.  The proxy will automatically take
      // care of generating a callback.  If we're in a local server scenario then we need to pass "this"
      // as the callback so that duplex communication will work.
      INotificationServiceCallback callback = mIsRemoteServer ? null : this;

      GetNotificationService().Unsubscribe(callback, pUserToken);

      // Close the channel in the case that no other service is using it
      if (mCallbackList.Count == 0)
        CloseChannel();
    } 
    #endregion

    #region INotificationServiceCallback

    /// <summary>
    /// Invokes the corresponding client delegate
    /// </summary>
    /// <param name="pUserToken"></param>
    /// <param name="pServerArgs"></param>
    public void OnNotify(object pUserToken, params object[] pServerArgs) {
      ClientNotifyDelegate clientDelegate = null;
      if (mCallbackList.TryGetValue(pUserToken, out clientDelegate)) {
        // Invoke the callback on the UI thread
        object[] args = {clientDelegate, pUserToken, pServerArgs};
        mSynchronizationContext.Post(new SendOrPostCallback(NotifyPostCallback), args);
      }
    }

    private void NotifyPostCallback(object pArgs) {
      object[] args = pArgs as object[];
      ClientNotifyDelegate clientDelegate = args[0] as ClientNotifyDelegate;
      object userToken = args[1];
      object[] serverArgs = args[2] as object[];
      clientDelegate(userToken, serverArgs);
    }

    /// <summary>
    /// Operation to check whether the client is listening; not used by this manager.
    /// </summary>
    public void Ping() { }

    #endregion

    #region Proxy Management
    
    private INotificationService GetNotificationService() {
      if (mNotifyServiceClient == null) {
        if (mIsRemoteServer) {
          mNotifyServiceClient = WcfPersistenceServerConfigurator.NotificationServiceProxy.Create(mDataSourceExtension, this);
          ((ICommunicationObject)mNotifyServiceClient).Faulted += NotificationServiceProxy_Faulted;
        }
        else {
          mNotifyServiceClient = mPersistenceServer as INotificationService;
        }
      }
      return mNotifyServiceClient;
    }

    private void NotificationServiceProxy_Faulted(object sender, EventArgs e) {
      TraceFns.WriteLine("Notification service proxy faulted");
      ICommunicationObject obj = mNotifyServiceClient as ICommunicationObject;
      if (obj == null) return;
      var state = obj.State;
      if (state == CommunicationState.Opened || state == CommunicationState.Created)
        return;

      // Reset the communication channel
      obj.Abort();
      obj.Faulted -= NotificationServiceProxy_Faulted;
      mNotifyServiceClient = null;
    }

    private void CloseChannel() {
      // cleanup duplex channel
      ICommunicationObject obj = mNotifyServiceClient as ICommunicationObject;
      if (obj == null) return;

      try {
        if (obj.State == CommunicationState.Opened)
          obj.Close();
      }
      catch {
        // Gets rid of the exception that might be thrown when we try to close the channel
      }

      // cleanup after self
      obj.Faulted -= NotificationServiceProxy_Faulted;
      mNotifyServiceClient = null;
    }

    #endregion
  }
}
