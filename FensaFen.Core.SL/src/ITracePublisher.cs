using System;
using System.ServiceModel;

namespace FensaFen.Core {
  /// <summary>
  /// Manages multicast notification of objects wishing to subscribe to its output.
  /// </summary>
  [ServiceContract(CallbackContract = typeof(ITraceSubscriberCallback))]
  public interface ITracePublisher {

    /// <summary>
    /// Request subscription of the calling remote client (its callback channel) to one-way
    /// notification of <see cref="TraceMessage"/> events.
    /// </summary>
    /// <param name="pKey">The Subscriber's unique Id.</param>
    [OperationContract]
    void Subscribe(Guid pKey);

    /// <summary>
    /// Whether the publisher is running.
    /// </summary>
    [OperationContract]
    bool Ping();

    /// <summary>
    /// Request subscription to one-way notification of <see cref="TraceMessage"/> events.
    /// </summary>
    /// <param name="pKey">The Subscriber's unique Id.</param>
    /// <param name="pSubscriber">Object wishing to subscribe.</param>
    void Subscribe(Guid pKey, ITraceSubscriberCallback pSubscriber);

    /// <summary>
    /// Request unsubscription to one-way notification of <see cref="TraceMessage"/> events.
    /// </summary>
    /// <param name="pKey">The Subscriber's unique Id.</param>
    [OperationContract]
    void Unsubscribe(Guid pKey);

  }

  /// <summary>
  /// Subscriber of tracing events of trace messages.
  /// </summary>
  public interface ITraceSubscriberCallback {

    /// <summary>
    /// Triggers notification of an event with associated details.
    /// </summary>
    /// <param name="pTraceMessage">A <see cref="TraceMessage"/> object containing message information.</param>
    [OperationContract(IsOneWay = true)]
    void OnPublish(TraceMessage pTraceMessage);
  }

}
