namespace FensaFen.EntityModel {
  /// <summary>
  /// Which entity service to use.
  /// </summary>
  public enum EntityServiceOption {
    /// <summary>
    /// Use the configured default
    /// </summary>
    UseDefaultService,
    /// <summary>
    /// Use a local service
    /// </summary>
    UseLocalService,
    /// <summary>
    /// Use a distributed service
    /// </summary>
    UseDistributedService,
  }
}
