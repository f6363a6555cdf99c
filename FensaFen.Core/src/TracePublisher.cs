using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Globalization;

namespace FensaFen.Core {
  /// <summary>
  /// Implements ITracePublisher allowing clients to publish TraceMessages for subscribers to display or handle.
  /// </summary>
  /// <remarks>
  /// Tools are provided to allow this object to use and bind to a Port
  /// to provide remote publishing capabilities.
  /// </remarks>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, ConfigurationName = "TracePublisher")]
  public class TracePublisher : MarshalByRefObject, ITracePublisher, IDisposable {

    private int mPort = TracePublisher.DefaultPort;
    private string mServiceName = TracePublisher.DefaultServiceName;
    private int mKeepAliveMilliseconds = 1000;

    private static TracePublisher msInstance;

    private bool mIsRemoted;
    private Thread mTraceThread;
    private ServiceHost mServiceHost;
    private Queue mTraceQueue;
    private Dictionary<Guid, ITraceSubscriberCallback> mSubscribers;

    private object mLockObject = new object();
    private object mLockObject2 = new object();


    #region "Public method"
    /// <summary>
    /// Default port used for remote services.
    /// </summary>
    public const int DefaultPort = 9922;

    /// <summary>
    /// Default name used for remote services.
    /// </summary>
    public const string DefaultServiceName = "TracePublisher";

    /// <summary>
    /// Gets static reference to the local TracePublisher.
    /// </summary>
    public static TracePublisher LocalInstance {
      get {
        if (msInstance != null) {
          return msInstance;
        }

        lock (typeof(TracePublisher)) {
          msInstance = new TracePublisher();
        }

        return msInstance;
      }
    }

    /// <summary>
    /// Gets reference to an ITracePublisher on a remote TracePublisher.
    /// </summary>
    /// <param name="pTracePublisherUrl">The url to the remote TracePublisher.  Can be formatted by calling GetPublisherUrl()</param>
    /// <param name="pSubscriber">The callback object implementing ITraceSubscriberCallback for receiving TraceMessages.</param>
    /// <returns></returns>
    public static ITracePublisher GetRemoteInstance(string pTracePublisherUrl, ITraceSubscriberCallback pSubscriber) {
      
      NetTcpBinding tcpBinding = new NetTcpBinding();
      tcpBinding.Security.Mode = SecurityMode.None;
      // Mono's NetTcpBinding has no reliable session object (no reliable sessions at all).
      if (tcpBinding.ReliableSession != null) tcpBinding.ReliableSession.Enabled = false;

      InstanceContext instanceContext = new InstanceContext(pSubscriber);
      DuplexChannelFactory<ITracePublisher> channelFactory = new DuplexChannelFactory<ITracePublisher>(instanceContext, tcpBinding, pTracePublisherUrl);
      return channelFactory.CreateChannel();
    }
    #endregion

    #region "Public properties"

    /// <summary>
    /// Gets the current port used for remoted TracePublisher instances.
    /// </summary>
    public int Port {
      get { return mPort; }
    }

    /// <summary>
    /// Gets the current service name used for remoted TracePublisher instances.
    /// </summary>
    public string ServiceName {
      get { return mServiceName; }
    }

    /// <summary>
    /// Gets and sets the number of milliseconds the TracePublisher will wait after processing all traces until exiting.
    /// </summary>
    public int ThreadKeepAliveMilliseconds {
      get { return mKeepAliveMilliseconds; }
      set { mKeepAliveMilliseconds = value; }
    }

    /// <summary>
    /// Indicates whether this TracePublisher has been configured for remoting (available on a port).
    /// </summary>
    public bool IsRemoted {
      get { return mIsRemoted; }
    }

    private string BaseUrl {
      get { return "net.tcp://localhost"; }
    }

    /// <summary>
    /// Creates the URL used to connect to a remoted TracePublisher on the current machine.
    /// </summary>
    /// <param name="pBaseUrl">The url to use as the host.  Null or empty assumes localhost.</param>
    /// <returns>A string containing the URL to a remoted TracePublisher.</returns>
    public string GetPublisherUrl(string pBaseUrl) {
      if (string.IsNullOrEmpty(pBaseUrl)) {
        pBaseUrl = BaseUrl;
      }
      return String.Format(CultureInfo.InvariantCulture, "{0}:{1}/{2}", pBaseUrl, Port, ServiceName);
    }

    #endregion

    #region Constructors

    private TracePublisher() {
      mTraceQueue = Queue.Synchronized(new Queue());
      mSubscribers = new Dictionary<Guid, ITraceSubscriberCallback>();
    }

    #endregion

    #region "Remote services"

    /// <summary>
    /// Causes the TracePublisher to become remotable on the specified port and ServiceName.
    /// </summary>
    public void MakeRemotable() {
      MakeRemotable(0, null);
    }

    /// <summary>
    /// Causes the TracePublisher to become remotable on the specified port and serviceName.
    /// </summary>
    /// <param name="pPort">The port to use when publishing the trace.</param>
    /// <param name="pServiceName">The name of the trace provider as seen by clients.</param>
    public void MakeRemotable(int pPort, string pServiceName) {

      if (mIsRemoted) {
        throw new FensaFenException("This TracePublisher is already remotable");
      } else {
        //Set default service name and port from FensaFen config
        var logging = FensaFenConfig.Instance.Logging;
        if (pPort != 0) {
          mPort = pPort;
        } else if (logging.Port > 0) {
          mPort = logging.Port;
        }
        if (pServiceName != null && pServiceName.Length > 0) {
          mServiceName = pServiceName;
        } else if (logging.ServiceName != null && logging.ServiceName.Length > 0) {
          mServiceName = logging.ServiceName;
        }

        // make it so
        MakeRemotableCore();
        mIsRemoted = true;
      }
    }

    /// <summary>
    /// Provides an extenstibility point for subclasses to become remote-able by overriding this method.
    /// </summary>
    protected virtual void MakeRemotableCore() {
      mServiceHost = new ServiceHost(this);

      NetTcpBinding tcpBinding = new NetTcpBinding();
      tcpBinding.Security.Mode = SecurityMode.None;
      // Mono's NetTcpBinding has no reliable session object (no reliable sessions at all).
      if (tcpBinding.ReliableSession != null) tcpBinding.ReliableSession.Enabled = false;

      string publisherUrl = GetPublisherUrl(null);
      mServiceHost.AddServiceEndpoint(typeof(ITracePublisher), tcpBinding, publisherUrl);

      mServiceHost.Open();
    }
    #endregion 

    #region "Subscribe/Unsubscribe"

    /// <summary>
    /// Subscribes the remote callback client to the TracePublisher using the specified ITraceSubscriberCallback key.
    /// </summary>
    /// <param name="key">The ITraceCallbackHandler used as a key to identify the subscriber.</param>
    public void Subscribe(Guid key) {
      if (mSubscribers.ContainsKey(key)) return;

      if ((OperationContext.Current != null) && (OperationContext.Current.Host != null)) {
        //copy to local reference to test
        var host = OperationContext.Current.Host;

        //verify that we're subscribing through a service
        if (host.Description.ServiceType == this.GetType()) {
          ITraceSubscriberCallback callback = OperationContext.Current.GetCallbackChannel<ITraceSubscriberCallback>();
          lock (((ICollection)mSubscribers).SyncRoot) {
            mSubscribers.Add(key, callback);
          }
        }
      } else {
        throw new InvalidOperationException("To use a local TracePublisher, call Subscribe(guid, ITraceSubscriberCallback) instead.");
      }
    }

    /// <summary>
    /// Subscribes the object to the TracePublisher using the specified ITraceSubscriberCallback key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="callback">The callback.  Must not be null.  If null, use Subscribe(guid) to
    /// subscribe a remote client.</param>
    public void Subscribe(Guid key, ITraceSubscriberCallback callback) {
      if (mSubscribers.ContainsKey(key)) return;

      if (callback == null) {
        throw new ArgumentNullException("The ITraceSubscriberCallback cannot be null.  Use Subscribe(guid) if subscribing to a remote TracePublisher.");
      }

      lock (((ICollection)mSubscribers).SyncRoot) {
        mSubscribers.Add(key, callback);
      }
    }

    /// <summary>
    /// Removes the specified ITraceSubscriberCallback from the subscriber list.
    /// </summary>
    /// <param name="pKey"></param>
    public void Unsubscribe(Guid pKey) {
      if (!mSubscribers.ContainsKey(pKey)) return;

      lock (((ICollection)mSubscribers).SyncRoot) {
        mSubscribers.Remove(pKey);
      }
    }

    #endregion

    #region "Publish"

    /// <summary>
    /// Queues the specified trace for publishing to all subscribers.
    /// </summary>
    /// <param name="pTraceMessage"></param>
    public void Publish(TraceMessage pTraceMessage) {
      mTraceQueue.Enqueue(pTraceMessage);
      ResumeProcessThread();
    }

    #endregion

    /// <summary>
    /// Provides a mechanism for processes wishing to determine whether the TracePublisher is running.
    /// </summary>
    /// <returns></returns>
    public bool Ping() {
      return true;
    }

    #region "Private methods"

    private void ResumeProcessThread() {
      if (mTraceThread == null || !mTraceThread.IsAlive) {
        lock(mLockObject) {
          if (mTraceThread == null || !mTraceThread.IsAlive) {
            mTraceThread = new Thread(ProcessQueue);
            mTraceThread.Start();
          }
        }
      }
    }

    private void ProcessQueue() {

      while (mTraceQueue.Count > 0) {
        lock (mLockObject2) {
          //Note - this queue can still get additional traces as it processes.
          if (mTraceQueue.Count > 0) {
            do {
              PublishCore((TraceMessage)mTraceQueue.Dequeue());
            } while (mTraceQueue.Count > 0);
          }
        }
        Thread.Sleep(ThreadKeepAliveMilliseconds);
      }
    }


    /// <summary>
    /// Publishes the TraceMessage to all subscribers.
    /// </summary>
    /// <param name="pTraceMessage">The trace to publish</param>
    /// <remarks>This should be overridden to provide special publishing capabilities / filters.</remarks>
    protected virtual void PublishCore(TraceMessage pTraceMessage) {
      lock (((ICollection)mSubscribers).SyncRoot) {
        foreach (Guid key in mSubscribers.Keys.ToList()) {
          ITraceSubscriberCallback callbackHandler = mSubscribers[key];
          try {
            callbackHandler.OnPublish(pTraceMessage);
          }
          catch {
            //remove subscribers that are not physically connected to us
            mSubscribers.Remove(key);
          }
        }
      }
    }

    #endregion

    #region IDisposable Members

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the object and all subscribers.
    /// </summary>
    /// <param name="pDisposing"></param>
    protected virtual void Dispose(bool pDisposing) {
      if (pDisposing) {
        var leaving = new TraceMessage("TracePublisher shutting down");
        lock (((ICollection)mSubscribers).SyncRoot) {
          foreach (Guid key in mSubscribers.Keys) {
            ITraceSubscriberCallback callbackHandler = mSubscribers[key];
            try {
              callbackHandler.OnPublish(leaving);
            }catch {
              //We're disposing - so just move on, no need to do any cleanup. 
            }
          }

          if (mServiceHost != null) {
            mServiceHost.Close();
            mServiceHost = null;
          }
        }
      }
    }
    #endregion

    public override object InitializeLifetimeService() {
      return null;
    }

  
  }


}
