using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace FensaFen.Util {
  /// <summary>
  /// Hands trace messages on to its subscribers; <see cref="MakeRemotable()"/> publishes it over
  /// Remoting so that a trace viewer in another process can subscribe.
  /// </summary>
  public class TracePublisher : MarshalByRefObject, ITracePublisher {

    public const int DefaultPort = 9922;
    public const string DefaultServiceName = "TracePublisher";

    public static TracePublisher LocalInstance {
      get {
        // The fast path reads without the lock. The check inside the lock keeps two threads from
        // creating two instances.
        if (msInstance != null) return msInstance;
        lock (msLock) {
          // The shared instance is not remotable until MakeRemotable is called on it.
          if (msInstance == null) msInstance = new TracePublisher(CommunicationsTechnology.Remoting);
        }
        return msInstance;
      }
    }

    /// <summary>A publisher (not made remotable) for the given technology; used to learn its URL.</summary>
    public static TracePublisher CreateInstance(CommunicationsTechnology pTechnology) {
      return new TracePublisher(pTechnology);
    }

    protected TracePublisher(CommunicationsTechnology pTechnology) {
      mTechnology = pTechnology;
    }

    public int Port { get { return mPort; } }
    public string ServiceName { get { return mServiceName; } }
    public bool IsRemoted { get { return mIsRemoted; } }
    public CommunicationsTechnology CommunicationsTechnology { get { return mTechnology; } }

    public string GetPublisherUrl() {
      return GetPublisherUrl("tcp://localhost");
    }

    public string GetPublisherUrl(string pBaseUrl) {
      return String.Format("{0}:{1}/{2}", pBaseUrl, mPort, mServiceName);
    }

    public void MakeRemotable() {
      MakeRemotable(DefaultPort, DefaultServiceName);
    }

    public void MakeRemotable(int pPort, string pServiceName) {
      // A publisher is marshaled at most once; a second call throws instead of registering another
      // channel.
      if (mIsRemoted) throw new FensaFenException("This TracePublisher is already remotable");
      mPort = pPort;
      mServiceName = pServiceName;
      var props = new Hashtable();
      props["port"] = mPort;
      props["name"] = "TracePublisherChannel";
      mChannel = new TcpChannel(props, null, new BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full });
      ChannelServices.RegisterChannel(mChannel, false);
      // Publishes this very object under the service name, so every client talks to the same
      // instance.
      RemotingServices.Marshal(this, mServiceName);
      // Set last, so a call that throws part way leaves the publisher not remoted.
      mIsRemoted = true;
    }

    // Subscribers are compared by reference: Equals on a remote subscriber's proxy is a call into its process.
    public void Subscribe(ITraceSubscriber pSubscriber) {
      lock (mSubscribers) {
        // A subscriber already in the list is not added twice.
        if (!mSubscribers.Exists(s => ReferenceEquals(s, pSubscriber))) mSubscribers.Add(pSubscriber);
      }
    }

    public void Unsubscribe(ITraceSubscriber pSubscriber) {
      lock (mSubscribers) mSubscribers.RemoveAll(s => ReferenceEquals(s, pSubscriber));
    }

    /// <summary>Hands the message to every subscriber; a subscriber that fails is dropped.</summary>
    public void Publish(TraceMessage pTraceMessage) {
      ITraceSubscriber[] subscribers;
      // Snapshot under the lock, then call outside it. A slow subscriber doesn't block Subscribe,
      // and the Unsubscribe in the catch doesn't change the array being iterated.
      lock (mSubscribers) subscribers = mSubscribers.ToArray();
      foreach (var subscriber in subscribers) {
        try {
          subscriber.OnPublish(pTraceMessage);
        } catch {
          // Any exception, e.g. a subscriber's process having exited, drops the subscriber; it
          // must subscribe again.
          Unsubscribe(subscriber);
        }
      }
    }

    public bool Ping() { return true; }

    /// <summary>
    /// Null lease: the marshaled publisher does not expire while the process runs.
    /// </summary>
    public override object InitializeLifetimeService() { return null; }

    private static TracePublisher msInstance;
    private static readonly object msLock = new object();
    private readonly List<ITraceSubscriber> mSubscribers = new List<ITraceSubscriber>();
    private readonly CommunicationsTechnology mTechnology;
    private int mPort = DefaultPort;
    private string mServiceName = DefaultServiceName;
    private bool mIsRemoted;
    private IChannel mChannel;
  }
}
