using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace FensaFen.Util {
  /// <summary>
  /// Carries one published <see cref="TraceMessage"/> to the handlers of <see cref="TraceSubscriber.Publish"/>.
  /// </summary>
  public class PublishEventArgs : EventArgs {
    public PublishEventArgs(TraceMessage pTraceMessage) {
      mTraceMessage = pTraceMessage;
    }
    public TraceMessage TraceMessage { get { return mTraceMessage; } }
    private TraceMessage mTraceMessage;
  }

  /// <summary>
  /// Subscribes to a <see cref="TracePublisher"/>, the local one or a remote one by URL over the
  /// transport its <see cref="CommunicationsTechnology"/> names, and raises <see cref="Publish"/>
  /// for every message the publisher hands on.
  /// </summary>
  public class TraceSubscriber : MarshalByRefObject, ITraceSubscriber {

    public static TraceSubscriber CreateInstance(CommunicationsTechnology pTechnology) {
      return new TraceSubscriber(pTechnology);
    }

    protected TraceSubscriber(CommunicationsTechnology pTechnology) {
      mTechnology = pTechnology;
    }

    /// <summary>Raised, on the publisher's thread, for each message received.</summary>
    public event EventHandler<PublishEventArgs> Publish;

    public CommunicationsTechnology CommunicationsTechnology { get { return mTechnology; } }

    /// <summary>URL scheme of the publishers this subscriber reaches.</summary>
    public string Protocol { get { return "tcp"; } }

    public bool IsSubscribed { get { return mPublisher != null; } }

    /// <summary>Subscribes to the local publisher of this process.</summary>
    public void StartSubscription() {
      StartSubscription(TracePublisher.LocalInstance);
    }

    /// <summary>Subscribes to the publisher remoted at the given URL, e.g. tcp://localhost:9922/TracePublisher.</summary>
    public void StartSubscription(string pTracePublisherUrl) {
      EnsureCallbackChannel();
      var publisher = (ITracePublisher)Activator.GetObject(typeof(ITracePublisher), pTracePublisherUrl);
      StartSubscription(publisher);
    }

    public void StartSubscription(ITracePublisher pTracePublisher) {
      StopSubscription();
      pTracePublisher.Subscribe(this);
      mPublisher = pTracePublisher;
    }

    public void StopSubscription() {
      var publisher = mPublisher;
      mPublisher = null;
      if (publisher == null) return;
      try {
        publisher.Unsubscribe(this);
      } catch {
        // a remote publisher that is gone has nothing left to unsubscribe from
      }
    }

    /// <summary>Whether the publisher subscribed to still answers.</summary>
    public bool PingPublisher() {
      var publisher = mPublisher;
      if (publisher == null) return false;
      try {
        return publisher.Ping();
      } catch {
        return false;
      }
    }

    /// <summary>Called by the publisher for each message.</summary>
    public void OnPublish(TraceMessage pTraceMessage) {
      var handler = Publish;
      if (handler != null) handler(this, new PublishEventArgs(pTraceMessage));
    }

    public override object InitializeLifetimeService() { return null; }

    // A remote publisher calls back into this object, so the process needs a channel that
    // listens (on any free port) and accepts object references.
    private static void EnsureCallbackChannel() {
      lock (msLock) {
        if (msCallbackChannel != null) return;
        var props = new Hashtable();
        props["name"] = "TraceSubscriberChannel";
        props["port"] = 0;
        var serverProvider = new BinaryServerFormatterSinkProvider();
        serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
        msCallbackChannel = new TcpChannel(props, new BinaryClientFormatterSinkProvider(), serverProvider);
        ChannelServices.RegisterChannel(msCallbackChannel, false);
      }
    }

    private static readonly object msLock = new object();
    private static IChannel msCallbackChannel;
    private readonly CommunicationsTechnology mTechnology;
    private ITracePublisher mPublisher;
  }
}
