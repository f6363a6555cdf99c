namespace FensaFen.EntityModel {
  /// <summary>
  /// The status of a particular DataSourceKey
  /// </summary>
  public enum DataSourceKeyStatus {
    /// <summary>
    /// Situation normal - able to connect
    /// </summary>
    Ok = 1,
    /// <summary>
    /// IP Address not found on server
    /// </summary>
    UnableToLocate = 2,
    /// <summary>
    /// Name not found on server
    /// </summary>
    UnableToConnect = 3
  }
}
