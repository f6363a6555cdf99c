namespace FensaFen.Util {
  /// <summary>
  /// Interface for a trace subscriber.
  /// </summary>
  public interface ITraceSubscriber {

    /// <summary>
    /// Called by the Trace Publisher when a message needs to be delieved.
    /// </summary>
    void OnPublish(TraceMessage pTraceMessage);
  }
}
