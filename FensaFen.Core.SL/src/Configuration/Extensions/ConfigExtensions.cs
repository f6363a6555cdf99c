using FensaFen.Core;
using FensaFen.Core.Configuration;

namespace FensaFen.Core.Configuration.Extensions {
  /// <summary>
  /// Extension methods to the FensaFen.Core.Configuration.FensaFenConfig class.
  /// </summary>
  public static class ConfigExtensions {

    /// <summary>
    /// Serializes the FensaFenConfig instance to an xml file at the specified location.  Makes a best-effort to merge the results
    /// with preexisting app.config content.
    /// </summary>
    /// <param name="fileName">The fully qualified file name to save the configuration data to.</param>
    /// <param name="includeNonIbXml">If true (default), we will make a best effort to merge the fensafen.configuration
    /// with the other .config content.  This includes configSection, system.data, wcfClient, etc.  If false, only the
    /// fensafen.configuration element is serialized as the entire Xml content of the file.</param>
    public static void SerializeToFile(this FensaFenConfig config, string fileName, bool includeNonIbXml=true) {
      // After the call, config.FileName is set to fileName.
      ConfigHelper.SerializeToFile(config, fileName, includeNonIbXml);
    }

    /// <summary>
    /// Serializes the FensaFenConfig instance to an xml string containing only the fensafen.configuration element.
    /// </summary>
    public static string SerializeToString(this FensaFenConfig config) {
      // The result is indented and carries the schema namespace as its default xmlns.
      return ConfigHelper.SerializeToIbConfigString(config);
    }

  }
}
