using System;
using System.Configuration;
using System.IO;
using FensaFen.Util;
using FensaFen.Util.Configuration;
using System.Xml;

namespace FensaFen.Verification {

  /// <summary>
  /// Represents a FensaFen.verification configuration section within a configuration file.
  /// </summary>
  public class VerificationSection : ConfigurationSection {
    #region Constants

    /// <summary>
    /// FensaFen verification configuration file name.
    /// </summary>
    public static readonly string BaseFileName = "app.config";

    /// <summary>
    /// FensaFen verification section name.
    /// </summary>
    public static readonly string SectionName = "fensaFen.verification";
    #endregion

    /// <summary>
    /// The verifiers contained in the configuration.
    /// </summary>
    [ConfigurationProperty("verifiers")]
    public VerifierElementCollection Verifiers {
      get {
        return (VerifierElementCollection)this["verifiers"];
      }
    }

    /// <summary>
    /// Configuration file name.
    /// </summary>
    /// <returns>File name containing FensaFen configuration settings.</returns>
    /// <remarks>
    /// If FensaFenConfig.FileName is specified in programmatically than the file name will be the same.
    /// </remarks>
    internal static string ConfigName {
      get {
        // Only the file name is kept; any directory in the configured path is dropped.
        if (FensaFenConfig.ConfigFileName != null) {
          return Path.GetFileName(FensaFenConfig.ConfigFileName);
        }
        return VerificationSection.BaseFileName;
      }
    }

    #region constructors

    /// <summary>
    ///  Constructs a default instance of a VerificationSection.
    /// </summary>
    public VerificationSection() {

    }

    /// <summary>
    /// Constructs an instance of a VerificationSection from an xml string.
    /// </summary>
    /// <param name="pXmlString">Xml representing a VerificationSection configuration section.</param>
    public VerificationSection(string pXmlString) {
      using (StringReader stringReader = new StringReader(pXmlString)) {
        using (XmlTextReader reader = new XmlTextReader(stringReader)) {
          // Clearing the resolver stops the reader from fetching external DTDs or entities named
          // in the XML.
          reader.XmlResolver = null;
          base.DeserializeSection(reader);
        }
      }
    }

    #endregion constructors

    #region GetSection

    internal static VerificationSection GetSection(string fileName) {

      // read which mapping file the applications uses.
      ExeConfigurationFileMap map = new ExeConfigurationFileMap();
      map.ExeConfigFilename = fileName;

      // open the other file
      System.Configuration.Configuration config =
          ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

      try {
        // Get the section from the file.
        return config.GetSection(VerificationSection.SectionName) as VerificationSection;
      } catch (System.Configuration.ConfigurationErrorsException cfgException) {
        // This is detected by matching the English exception text. When the assembly can't be
        // loaded, the section XML is extracted from the file and parsed directly.
        if (cfgException.Message.Contains("Could not load file or assembly 'FensaFen.Verification' or one of its dependencies")) {
          using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
            return DeserializeFromConfigStream(stream);

          }
        }
        // Any other configuration error is rethrown. throw with a variable resets the stack trace
        // to this line.
        throw cfgException;
      } catch (Exception ex) {
        throw ex;
      }
    }

    /// <summary>
    /// Builds a VerificationSection from a stream representing an application configuration file.
    /// </summary>
    /// <param name="stream">Configuration file stream.</param>
    /// <returns>VerificationSection built from the stream or null if not present.</returns>
    internal static VerificationSection DeserializeFromConfigStream(Stream stream) {
      if (stream == null) {
        return null;
      }

      string content = ConfigurationFns.GetXmlString(stream, SectionName);
      // No stream, or a file without this section, yields null rather than an empty section.
      if (String.IsNullOrEmpty(content)) {
        return null;
      }

      return new VerificationSection(content);
    }

    #endregion
  }
}
