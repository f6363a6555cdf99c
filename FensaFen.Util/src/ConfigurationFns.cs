using System;
using System.IO;
using System.Xml;

namespace FensaFen.Util {
  /// <summary>
  /// Helpers for reading configuration files.
  /// </summary>
  public static class ConfigurationFns {
    /// <summary>The outer XML of the first element named <paramref name="pSectionName"/> in the stream; null if there is none.</summary>
    public static string GetXmlString(Stream pStream, string pSectionName) {
      var doc = new XmlDocument { XmlResolver = null };
      doc.Load(pStream);
      var nodes = doc.GetElementsByTagName(pSectionName);
      return nodes.Count == 0 ? null : nodes[0].OuterXml;
    }
  }
}
