using System;

namespace FensaFen.Core {
  /// <summary>
  /// The desktop part of TraceSubscriber: subscribing to a given publisher, local or remote (over
  /// net.tcp, see <see cref="TracePublisher.GetRemoteInstance"/>), and checking that it still answers.
  /// </summary>
  public partial class TraceSubscriber {

    /// <summary>
    /// The protocol of remote subscriptions.
    /// </summary>
    public string Protocol {
      get { return "net.tcp"; }
    }

    /// <summary>
    /// Subscribes to the given (local) publisher.
    /// </summary>
    public void StartSubscription(TracePublisher publisher) {
      mPublisher = publisher;
      mPublisher.Subscribe(Id, this);
    }

    /// <summary>
    /// Subscribes to the remote publisher at the url (see <see cref="TracePublisher.GetPublisherUrl"/>).
    /// </summary>
    public void StartSubscription(string tracePublisherUrl) {
      var publisher = TracePublisher.GetRemoteInstance(tracePublisherUrl, this);
      publisher.Subscribe(Id);
      mPublisher = publisher;
    }

    /// <summary>
    /// Whether the publisher still answers; a publisher that does not is dropped.
    /// </summary>
    public bool PingPublisher() {
      try {
        return mPublisher != null && mPublisher.Ping();
      } catch (Exception) {
        mPublisher = null;
        return false;
      }
    }
  }
}
