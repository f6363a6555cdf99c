namespace FensaFen.Core {

  /// <summary>
  /// Identifies a data source.
  /// </summary>
  public interface IDataSourceKey {
    /// <summary>
    /// Name of the key
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Settings associated with the key
    /// </summary>
    string Tag { get; }
  }
}
