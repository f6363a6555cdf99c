using FensaFen.Core.Configuration;

namespace FensaFen.Core.Configuration.Extensions {
  /// <summary>
  /// Additional methods to thirdparty level configuration settings for all 
  /// FensaFen edition types.
  /// </summary>
  [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
  public static class ConfigExtensions
  {
    /// <summary>
    /// Serializes the instance to a file.
    /// </summary>
    /// <param name="config">The ibConfig instance</param>
    /// <param name="fileName">Path and name of file to serialize to. Extension should be ".ibconfig", if Not, it will 
    /// be added to the name.</param>
    /// <param name="includeNonIbXml">Whether to include the properties that are not directly part of the
    /// FensaFen schema.</param>
    public static void SerializeToFile(this FensaFenConfig config, string fileName, bool includeNonIbXml = true) {
      // config is passed on without a null check; CA1062 is suppressed on the class for this
      // parameter.
      ConfigHelper.SerializeToFile(config, fileName, includeNonIbXml);
    }

    /// <summary>
    /// Serializes the instance to a string.
    /// </summary>
    /// <param name="config">The ibConfig instance</param>
    public static string SerializeToString(this FensaFenConfig config) {
      // Unlike SerializeToFile there is no includeNonIbXml switch here, so which properties appear
      // is decided by ConfigHelper.
      return ConfigHelper.SerializeToIbConfigString(config);
    }
  } // class
}
