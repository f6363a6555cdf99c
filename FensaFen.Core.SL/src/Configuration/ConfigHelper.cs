using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace FensaFen.Core.Configuration {

  // WARNING:  Members of this class should be public and kept in synch with FensaFen.Core.Configuration.ConfigHelper

  internal static class ConfigHelper {

    public static FensaFenConfig DeserializeFromAssembly(Assembly assembly) {
      var tryList = new List<string>();
      return DeserializeFromAssembly(assembly, tryList);
    }

    internal static FensaFenConfig DeserializeFromFile(string fileName) {
      var tryList = new List<string>();
      return DeserializeFromFile(fileName, tryList);
    }

    public static FensaFenConfig DeserializeFromLocation(string fileDir) {
      var tryList = new List<string>();
      return DeserializeFromLocation(fileDir, tryList);
    }

    /// <summary>
    /// The StreamReader disposes the stream once it has been read.
    /// </summary>
    private static FensaFenConfig DeserializeFromStream(Stream stream) {
      string configXml = null;
      using (var sr = new StreamReader(stream)) {
        configXml = sr.ReadToEnd();
      }
      return DeserializeFromString(configXml);
    }

    /// <summary>
    /// This returns null, rather than throwing, when the XML has no fensafen.configuration element.
    /// Callers use that null to report "failed to deserialize".
    /// </summary>
    internal static FensaFenConfig DeserializeFromString(string appConfigXml) {
      XElement ibEle = GetIbConfigElement(appConfigXml);
      if (ibEle == null) return null;

      return DeserializeFromIbConfigElement(ibEle);
    }

    internal static FensaFenConfig DeserializeFromIbConfigString(string ibConfigXml) {
      var ibEle = XLinqFns.ToXElement(ibConfigXml);
      return DeserializeFromIbConfigElement(ibEle);
    }

    internal static FensaFenConfig DeserializeFromIbConfigElement(XElement ibEle) {
      FensaFenConfig config = null;
      try {
        XmlSerializer ser = null;
        // A section without a namespace gets an overridden type mapping so the serializer accepts
        // its elements. A namespaced section uses the default mapping.
        if (ibEle.GetDefaultNamespace() == XNamespace.None) {
        // V4.6.0 - if no namespace, ignore the namespace when deserializeing
          var attributes = new XmlAttributes();
          attributes.XmlType = new XmlTypeAttribute("fensafen.configuration");
          attributes.XmlRoot = new XmlRootAttribute(); // don't ignore this
          var extras = new XmlAttributeOverrides();
          extras.Add(typeof(FensaFenConfig), attributes);
          ser = new XmlSerializer(typeof(FensaFenConfig), extras);
        } else {
          ser = new XmlSerializer(typeof(FensaFenConfig));
        }
        using (var reader = ibEle.CreateReader()) {
          config = (FensaFenConfig)ser.Deserialize(reader);
        }
        return config;
      } catch (Exception e) {
        // Every failure is rethrown with the section name and all inner messages chained, for
        // example "a; b; c", keeping the original as the inner exception.
        throw CreateDeserializationException(ibEle, e);
      }
    }

    private static Exception CreateDeserializationException(XElement ibEle, Exception ex) {
      var message = ex.Message;
      var inner = ex.InnerException;
      while (inner != null) {
        message += "; " + inner.Message;
        inner = inner.InnerException;
      }
      return new Exception( "Unable to deserialize an object of type '" + 
        typeof(FensaFenConfig) + "' from  the <" + ibEle.Name + "> configuration section: " + message, ex);
    }

    /// <summary>
    /// The first *.config file in enumeration order that yields a configuration wins. Later files
    /// are not read.
    /// </summary>
    public static FensaFenConfig DeserializeFromLocation(string fileDir, List<string> tryList) {
      FensaFenConfig config = null;
      // check for *any* .config file in directory that meets criteria
      config = DeserializeFromDirectory(fileDir, "*.config", tryList);
      return config;
    }

    private static FensaFenConfig DeserializeFromDirectory(string fileDir, string pattern, List<string> tryList) {
      FensaFenConfig config = null;
      IEnumerable<string> fileNames = Directory.EnumerateFiles(fileDir, pattern);
      foreach (string file in fileNames) {
        config = DeserializeFromFile(file, tryList);
        if (config != null) break;
      }
      return config;
    }

    /// <summary>
    /// Read and parse failures do not throw. Each outcome is appended to tryList and null is
    /// returned, so callers can try several sources in turn.
    /// </summary>
    public static FensaFenConfig DeserializeFromFile(string fileName, List<string> tryList) {
      var feedback = "File: " + fileName;
      if (!File.Exists(fileName)) {
        tryList.Add(feedback + " - not found");
        return null;
      }

      FensaFenConfig config = null;
      try {
        var configXml = File.ReadAllText(fileName);
        config = DeserializeFromString(configXml);
        if( config == null) {
          tryList.Add(feedback + string.Format(" - found but failed to deserialize"));
          return null; 
        }

        // A string LoadedFrom tells SerializeToFile to re-read the original file from disk when
        // merging.
        config.LoadedFrom = fileName;
        config.FileName = fileName;

        tryList.Add(feedback + " - found");
      } catch (Exception e) {
        DeserializeError(tryList, feedback, e);
        return null;
      }

      return config;
    }

    /// <summary>
    /// Deserialize an FensaFenConfig object from the 'app.config' resource embedded in the given assembly.
    /// </summary>
    /// <param name="assembly">The assembly holding the embedded 'app.config'</param>
    /// <param name="tryList">Receives a message describing the outcome</param>
    public static FensaFenConfig DeserializeFromAssembly(Assembly assembly, List<string> tryList) {
      // A null assembly returns null without adding anything to tryList.
      if (assembly == null) return null;

      FensaFenConfig config = null;
      Stream stream = null;
      var appConfigName = "app.config";
      var feedback = appConfigName + " embedded in Assembly: " + assembly.FullName;

      try {
        stream = ReflectionFns.GetManifestItem(assembly, appConfigName);
        if (stream == null) {
          tryList.Add(feedback + " - not found");
          
        } else {
          config = DeserializeFromStream(stream);
          if (config == null) {
            tryList.Add(feedback + string.Format(" - found but failed to load"));
            return null;
          }

          // An Assembly LoadedFrom tells SerializeToFile to re-read the embedded resource named by
          // FileName when merging.
          config.LoadedFrom = assembly;
          config.FileName = appConfigName;

          tryList.Add(feedback + " - found");

        } 
      } catch (Exception e) {
        DeserializeError(tryList, feedback, e);
        return null;
      } finally {
        if (stream != null) stream.Close();
      }
      return config;
    }

    private static void DeserializeError(List<string> tryList, string message, Exception e) {
      tryList.Add(message + " - found but failed to load: " + e.Message);
    }

    // extracts the 'fensafen.configuration' element of an app.config string, without serialization
    private static XElement GetIbConfigElement(string configXml) {
      var configEle = XLinqFns.ToXElement(configXml);
      return GetIbConfigElement(configEle);
    }

    // Two types of files are supported: app.config or an 'fensafen.configuration' ele, either as is, or wrapped in some other ele
    private static XElement GetIbConfigElement(XElement mainEle) {
      XName ibName = XName.Get("fensafen.configuration", "http://schemas.fensafen.example/2010/FensaFenConfig");
      // A root element with this local name is taken as the section itself, whatever its
      // namespace.
      if (mainEle.Name.LocalName == "fensafen.configuration") {
        return mainEle;
      }
      // Children in the schema namespace are preferred. Only if none exist is an element with no
      // namespace accepted.
      var ibEle = XLinqFns.GetNamedElement(mainEle, ibName); // matches namespace only
      if (ibEle == null) {
        ibEle = XLinqFns.GetLocalElement(mainEle, "fensafen.configuration"); // matches no-space nodes
      }
      return ibEle;
    }


    public static void SerializeToFile(FensaFenConfig config, string fileName, bool includeNonIbXml=true) {
      string configXml = null;

      // In V3.0 we stored all config info in app.config and assemblies.config.
      // We continue to honor that model here.
      if ( includeNonIbXml && config.LoadedFrom != null) { 

        if (config.LoadedFrom is Assembly && !string.IsNullOrEmpty(config.FileName) ) {
          // Get the original config content
          try {
            var stream = ReflectionFns.GetManifestItem(config.LoadedFrom as Assembly, config.FileName);
            // Errors reading the embedded resource are ignored, which falls back to writing a new
            // root.
            configXml = StreamFns.ToString(stream);
          } catch { }

        } else if ( config.LoadedFrom is string && File.Exists(config.FileName) ) {
          // get the original config content
          configXml = File.ReadAllText(config.FileName);
        }
      }

      // the ibConfigXml is what we are going to save back to disk, merged into configXml (if it's not null)
      var ibConfigXml = SerializeToIbConfigString(config);
      
      // The serialized string's root is the section itself, so this returns that root element.
      XElement modifiedIbConfigEle = GetIbConfigElement(ibConfigXml);  // gets the first ele from string (can be 'config' or 'fensafen.configuration')


      XElement modifiedConfigEle;
      if (configXml != null) {
        // XML doc exists - Update either the existing ibConfigEle or add, and use the main ele
        modifiedConfigEle = XLinqFns.ToXElement(configXml);
        XElement loadedIbConfigEle = GetIbConfigElement(modifiedConfigEle);

        // if the fensafen.configuration element already exists, replace it, else add it
        if (loadedIbConfigEle != null) {
          // Replacing in place keeps the section at its original position among its siblings.
          loadedIbConfigEle.ReplaceWith(modifiedIbConfigEle);
        } else {
          modifiedConfigEle.Add(modifiedIbConfigEle);
        }
        // configSections is fixed up only on the merge path, because a freshly built root already
        // contains it.
        UpdateConfigurationSections(modifiedConfigEle);
      } else {
        // No xmlDoc, must be a new file
        modifiedConfigEle = BuildAppConfigRootElement();
        modifiedConfigEle.Add(modifiedIbConfigEle);
      }

      // Any existing file is deleted first, so the write produces the merged content alone.
      if (File.Exists(fileName)) File.Delete(fileName);
      FileFns.WriteTextFile(fileName, modifiedConfigEle.ToString());
      // After a save, FileName points at the written file, but LoadedFrom keeps the original
      // source.
      config.FileName = fileName;

    }

    public static string SerializeToIbConfigString(FensaFenConfig config) {
      var sb = new StringBuilder();
      var xmlSettings = new XmlWriterSettings() { Indent = true };
      var writer = XmlWriter.Create(sb, xmlSettings);
      var ns = new XmlSerializerNamespaces();
      // Registering an empty prefix writes the schema namespace as the default xmlns, with no
      // prefix on elements.
      ns.Add("", "http://schemas.fensafen.example/2010/FensaFenConfig");    // default namespace overrides existing
      XmlSerializer ser = new XmlSerializer(typeof(FensaFenConfig));
      ser.Serialize(writer, config, ns);
      var configXml = sb.ToString();
      return configXml;
    }

    private static void UpdateConfigurationSections(XElement mainEle) {
      XElement allConfigSectionsEle = mainEle.Element(XName.Get("configSections"));

      // if there is no <configSections> node, then add one
      if (allConfigSectionsEle == null) {
        // AddFirst is used because configSections must be the first child of the configuration
        // element.
        mainEle.AddFirst(BuildAppConfigSectionsElement());
        return;
      }

      // otherwise it's alredy here, look for our 'fensafen.configuration' node
      var ibSectionsEle = GetIbSectionElement(allConfigSectionsEle);

      // if no configSections, make one, but if present do nothing
      if (ibSectionsEle == null) {
        allConfigSectionsEle.Add(BuildIbSectionElement());
      }
    }

    private static XElement BuildAppConfigRootElement() {
      var configEle = new XElement("configuration");
      configEle.Add(BuildAppConfigSectionsElement());
      return configEle;
    }

    private static XElement BuildAppConfigSectionsElement() {
      var sectionsEle = new XElement("configSections");
      sectionsEle.Add(BuildIbSectionElement());
      return sectionsEle;
    }

    private static XElement GetIbSectionElement(XElement sectionsEle) {
      // Section names are matched case-insensitively.
      var sectionEle = sectionsEle.Elements("section").FirstOrDefault((e) => (
        "fensafen.configuration".Equals(e.Attribute("name").Value, StringComparison.OrdinalIgnoreCase)));
      return sectionEle;
    }

    private static XElement BuildIbSectionElement() {
      var sectionEle = new XElement("section");
      sectionEle.Add(new XAttribute("name", "fensafen.configuration"));
      sectionEle.Add(new XAttribute("type", "FensaFen.Core.Configuration.FensaFenSection, " +
        InternalFns.GetFensaFenAssemblyName("FensaFen.Core")));     // supports testing
      return sectionEle;
    }
  }
}
