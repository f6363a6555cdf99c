using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace FensaFen.Util {
  /// <summary>
  /// Reads and writes the FensaFen.ibconfig format: a file whose root element is &lt;fensafen&gt;.
  /// </summary>
  internal class IbConfigSerializer : IConfigSerializer {

    public FensaFenConfig Deserialize(Stream pStream) {
      return (FensaFenConfig)msSerializer.Deserialize(pStream);
    }

    public FensaFenConfig Deserialize(string pFileName) {
      using (var stream = File.OpenRead(pFileName)) {
        var config = Deserialize(stream);
        // Only the file overloads set FileName and the format. FileName is the full path so it
        // stays valid if the current directory changes.
        config.FileName = Path.GetFullPath(pFileName);
        config.ConfigFileFormat = ConfigFileFormat.IbConfig;
        return config;
      }
    }

    /// <summary>Reads an embedded FensaFen.ibconfig; null if the assembly has none.</summary>
    public FensaFenConfig Deserialize(Assembly pAssembly) {
      foreach (var name in pAssembly.GetManifestResourceNames()) {
        // Resource names carry a namespace prefix (e.g. "MyApp.FensaFen.ibconfig"), so only the
        // end is matched, ignoring case. The first match wins.
        if (!name.EndsWith(FensaFenConfig.DefaultFileName, StringComparison.OrdinalIgnoreCase)) continue;
        using (var stream = pAssembly.GetManifestResourceStream(name)) {
          return Deserialize(stream);
        }
      }
      return null;
    }

    public FensaFenConfig DeserializeXml(string pXmlString) {
      using (var reader = new StringReader(pXmlString)) {
        return (FensaFenConfig)msSerializer.Deserialize(reader);
      }
    }

    public void Serialize(string pFileName, FensaFenConfig pConfig) {
      File.WriteAllText(pFileName, GetXmlString(pConfig), Encoding.UTF8);
    }

    public string GetFileName(string pFileDir) {
      return Path.Combine(pFileDir, FensaFenConfig.DefaultFileName);
    }

    public string GetXmlString(FensaFenConfig pConfig) {
      var sb = new StringBuilder();
      // No XML declaration, so the string can be inserted as an element into a .config file.
      using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true })) {
        var ns = new XmlSerializerNamespaces();
        // An empty prefix and namespace keep XmlSerializer from adding xsi/xsd declarations to the
        // root element.
        ns.Add(String.Empty, String.Empty);
        msSerializer.Serialize(writer, pConfig, ns);
      }
      return sb.ToString();
    }

    internal static readonly XmlSerializer msSerializer = new XmlSerializer(typeof(FensaFenConfig));
  }

  /// <summary>
  /// Reads and writes the settings as a &lt;fensafen&gt; element inside an application .config file
  /// (declared there as a section, e.g. of type System.Configuration.IgnoreSectionHandler).
  /// </summary>
  internal class AppConfigSerializer : IConfigSerializer {

    public FensaFenConfig Deserialize(Stream pStream) {
      var doc = new XmlDocument();
      doc.Load(pStream);
      var node = doc.SelectSingleNode("/configuration/" + FensaFenConfig.RootElementName);
      // Null when the file has no such section; otherwise the element is read as a standalone
      // ibconfig document.
      return node == null ? null : new IbConfigSerializer().DeserializeXml(node.OuterXml);
    }

    public FensaFenConfig Deserialize(string pFileName) {
      using (var stream = File.OpenRead(pFileName)) {
        var config = Deserialize(stream);
        // With no section there is no config to attach this file's name to.
        if (config == null) return null;
        config.FileName = Path.GetFullPath(pFileName);
        config.ConfigFileFormat = ConfigFileFormat.AppConfig;
        return config;
      }
    }

    public FensaFenConfig Deserialize(Assembly pAssembly) {
      // Looks beside the assembly, e.g. "C:\App\App.exe" gives "C:\App\App.exe.config".
      var fileName = pAssembly.Location + ".config";
      return File.Exists(fileName) ? Deserialize(fileName) : null;
    }

    public FensaFenConfig DeserializeXml(string pXmlString) {
      using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(pXmlString))) {
        return Deserialize(stream);
      }
    }

    /// <summary>Replaces (or adds) the &lt;fensafen&gt; element of the .config file, keeping the rest.</summary>
    public void Serialize(string pFileName, FensaFenConfig pConfig) {
      var doc = new XmlDocument();
      // A missing file starts as a bare <configuration/> root, so the section can be appended to
      // it.
      if (File.Exists(pFileName)) doc.Load(pFileName); else doc.LoadXml("<configuration/>");
      var fragment = doc.CreateDocumentFragment();
      // Parsing into a fragment of this document lets it be inserted without importing nodes.
      fragment.InnerXml = GetXmlString(pConfig);
      var old = doc.DocumentElement.SelectSingleNode(FensaFenConfig.RootElementName);
      if (old != null) doc.DocumentElement.ReplaceChild(fragment, old); else doc.DocumentElement.AppendChild(fragment);
      doc.Save(pFileName);
    }

    /// <summary>The .config file in the folder (the first one found), or null.</summary>
    public string GetFileName(string pFileDir) {
      if (!Directory.Exists(pFileDir)) return null;
      // Returns whichever .config file GetFiles lists first.
      foreach (var file in Directory.GetFiles(pFileDir, "*.config")) return file;
      return null;
    }

    public string GetXmlString(FensaFenConfig pConfig) {
      return new IbConfigSerializer().GetXmlString(pConfig);
    }
  }
}
