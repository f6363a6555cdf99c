namespace FensaFen.Core {
  /// <summary>
  /// Determines how a namespace filter should behave.
  /// </summary>
  /// <seealso cref="ITraceSourcePublisherListener"/>
  public enum NamespaceFilterMode {
    /// <summary>
    /// Accept is 0, so an unset mode accepts.
    /// </summary>
    Accept = 0,
    Reject = 1
  }

} // namespace FensaFen.Core
