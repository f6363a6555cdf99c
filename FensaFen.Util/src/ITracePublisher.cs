namespace FensaFen.Util {
  /// <summary>
  /// Defines an interface for a Trace Publisher.
  /// </summary>
  public interface ITracePublisher {

    /// <summary>
    /// Subscribes a <see cref="ITraceSubscriber"/> object to this <see cref="ITracePublisher"/>.
    /// </summary>
    /// <param name="pSubscriber"><see cref="ITraceSubscriber"/> to subscribe.</param>
    void Subscribe(ITraceSubscriber pSubscriber);

    /// <summary>
    /// Unsubscribes a <see cref="ITraceSubscriber"/> objects to this <see cref="ITracePublisher"/>.
    /// </summary>
    /// <param name="pSubscriber"><see cref="ITraceSubscriber"/> to unsubscribe.</param>
    void Unsubscribe(ITraceSubscriber pSubscriber);

    /// <summary>
    /// Publishes a <see cref="TraceMessage"/> to this <see cref="ITracePublisher"/>.
    /// </summary>
    /// <param name="pTraceMessage"><see cref="TraceMessage"/> to publish.</param>
    void Publish(TraceMessage pTraceMessage);

    /// <summary>
    /// Checks whether communication with this Trace Publisher exists.
    /// </summary>
    bool Ping();
  }
}
