using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace FensaFen.Util {
  /// <summary>
  /// The classic FensaFen settings: probe assemblies, rdbKeys/wsKeys, remoting, notification
  /// service and app updater. They are read, as <see cref="ConfigFileFormat"/> says, from a
  /// FensaFen.ibconfig file (root element &lt;fensafen&gt;) or from a &lt;fensafen&gt; element inside
  /// the application's .config file. <see cref="Instance"/> probes, in order: the
  /// <see cref="ConfigFileLocation"/> folder, the application folder, the application's .config and
  /// an embedded FensaFen.ibconfig in <see cref="ConfigFileAssembly"/>; the places tried are kept in
  /// <see cref="TryList"/>.
  /// </summary>
  [Serializable]
  [XmlRoot(RootElementName)]
  public class FensaFenConfig {

    public const string DefaultFileName = "FensaFen.ibconfig";
    public const string RootElementName = "fensafen";

    #region static members

    /// <summary>The settings in force, read on first use.</summary>
    public static FensaFenConfig Instance {
      get {
        if (msInstance != null) return msInstance;
        lock (msLock) {
          if (msInstance == null) msInstance = Load();
        }
        return msInstance;
      }
      set {
        lock (msLock) msInstance = value;
      }
    }

    /// <summary>Whether <see cref="Instance"/> has been read.</summary>
    public static bool Initialized {
      get { return msInstance != null; }
    }

    /// <summary>A folder searched first for FensaFen.ibconfig; setting it drops the settings read so far.</summary>
    public static string ConfigFileLocation {
      get { return msConfigFileLocation; }
      set { lock (msLock) { msConfigFileLocation = value; msInstance = null; } }
    }

    /// <summary>An assembly whose embedded FensaFen.ibconfig is read when no file is found.</summary>
    public static Assembly ConfigFileAssembly {
      get { return msConfigFileAssembly; }
      set { lock (msLock) { msConfigFileAssembly = value; msInstance = null; } }
    }

    /// <summary>The file the settings came from (the app's .config for <see cref="ConfigFileFormat.AppConfig"/>).</summary>
    public static string ConfigFileName {
      get {
        var fileName = Instance.FileName;
        return String.IsNullOrEmpty(fileName) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultFileName) : fileName;
      }
    }

    /// <summary>Interval in milliseconds at which long running queries are checked.</summary>
    public static int PersistenceQueryExecutionCheckInterval = 1000;

    /// <summary>Throws (when asked) if no settings file was found and the defaults are in force.</summary>
    public static void AssertNonDefaultVersion(bool pThrowIfDefault = false) {
      var instance = Instance;
      if (!instance.IsDefaultVersion || !pThrowIfDefault) return;
      throw new FensaFenException("Unable to obtain a valid configuration file.\n\nProbing path: \n"
        + CollectionFns.ToString(instance.TryList, "\n"));
    }

    /// <summary>Reads the settings file found in a folder (ibconfig first, then a .config holding them); null if none.</summary>
    public static FensaFenConfig DeserializeFromLocation(string pDirectory) {
      foreach (var serializer in Serializers) {
        var fileName = serializer.GetFileName(pDirectory);
        if (fileName == null || !File.Exists(fileName)) continue;
        var config = serializer.Deserialize(fileName);
        if (config != null) return config;
      }
      return null;
    }

    /// <summary>Reads a settings file of either format.</summary>
    public static FensaFenConfig DeserializeFromFile(string pFileName) {
      var format = Path.GetExtension(pFileName).Equals(".config", StringComparison.OrdinalIgnoreCase)
        ? ConfigFileFormat.AppConfig : ConfigFileFormat.IbConfig;
      var config = GetSerializer(format).Deserialize(pFileName);
      if (config == null) throw new FensaFenException("No FensaFen settings found in {0}", pFileName);
      return config;
    }

    internal static IConfigSerializer GetSerializer(ConfigFileFormat pFormat) {
      return pFormat == ConfigFileFormat.AppConfig ? (IConfigSerializer)new AppConfigSerializer() : new IbConfigSerializer();
    }

    private static IEnumerable<IConfigSerializer> Serializers {
      get { return new IConfigSerializer[] { new IbConfigSerializer(), new AppConfigSerializer() }; }
    }

    private static FensaFenConfig Load() {
      var tryList = new List<string>();
      FensaFenConfig result = null;
      var ib = new IbConfigSerializer();
      var folders = new List<string>();
      if (!String.IsNullOrEmpty(msConfigFileLocation)) folders.Add(msConfigFileLocation);
      folders.Add(AppDomain.CurrentDomain.BaseDirectory);
      foreach (var folder in folders) {
        var fileName = ib.GetFileName(folder);
        tryList.Add(fileName);
        if (File.Exists(fileName)) {
          result = ib.Deserialize(fileName);
          break;
        }
      }
      if (result == null) {
        var appConfig = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        if (!String.IsNullOrEmpty(appConfig)) {
          tryList.Add(appConfig);
          if (File.Exists(appConfig)) result = new AppConfigSerializer().Deserialize(appConfig);
        }
      }
      if (result == null && msConfigFileAssembly != null) {
        tryList.Add(msConfigFileAssembly.GetName().Name + ": embedded " + DefaultFileName);
        result = ib.Deserialize(msConfigFileAssembly);
      }
      if (result == null) {
        TraceFns.WriteLine("No FensaFen settings found; defaults are used. Probing path: " + CollectionFns.ToString(tryList, "; "));
        result = new FensaFenConfig();
        result.mIsDefaultVersion = true;
      }
      result.mTryList = tryList;
      return result;
    }

    #endregion

    #region instance members

    public FensaFenConfig() { }

    /// <summary>The file these settings were read from; empty when they are the defaults or were built in code.</summary>
    [XmlIgnore, Browsable(false)]
    public string FileName {
      get { return mFileName ?? String.Empty; }
      set { mFileName = value; }
    }

    /// <summary>The places probed for a settings file, in order.</summary>
    [XmlIgnore, Browsable(false)]
    public IList<string> TryList { get { return mTryList; } }

    [XmlIgnore, Browsable(false)]
    public bool IsDefaultVersion { get { return mIsDefaultVersion; } }

    [XmlIgnore]
    public ConfigFileFormat ConfigFileFormat { get; set; } = ConfigFileFormat.IbConfig;

    [XmlElement("probeAssemblyName")]
    public string[] ProbeAssemblyNames { get; set; } = new string[0];

    [XmlElement("useDTC")]
    public bool UseDTC { get; set; }

    [XmlElement("useDeclarativeTransactions")]
    public bool UseDeclarativeTransactions { get; set; }

    [XmlElement("enforceDynamicTypeSecurityOnServer")]
    public bool EnforceDynamicTypeSecurityOnServer { get; set; }

    [XmlElement("loginManagerRequired")]
    public bool LoginManagerRequired { get; set; }

    [XmlElement("debug")]
    public DebugInfo Debug { get; set; } = new DebugInfo();

    [XmlElement("rdbKey")]
    public RdbKeyCollection RdbKeys { get; set; } = new RdbKeyCollection();

    [XmlElement("wsKey")]
    public WsKeyCollection WsKeys { get; set; } = new WsKeyCollection();

    [XmlElement("remoting")]
    public RemotingInfo Remoting { get; set; } = new RemotingInfo();

    [XmlElement("notificationService")]
    public NotificationServiceInfo NotificationService { get; set; } = new NotificationServiceInfo();

    [XmlElement("appUpdater")]
    public AppUpdaterInfo AppUpdater { get; set; }

    /// <summary>The probe assemblies of the settings and of every rdbKey and wsKey, without repeats.</summary>
    public ICollection<string> GetAllProbeAssemblyNames() {
      var result = new Set<string>();
      result.AddRange(ProbeAssemblyNames ?? new string[0]);
      foreach (var key in RdbKeys) result.AddRange(key.ProbeAssemblyNames ?? new string[0]);
      foreach (var key in WsKeys) result.AddRange(key.ProbeAssemblyNames ?? new string[0]);
      return result.Items;
    }

    public void SerializeToFile(string pFileName) {
      GetSerializer(ConfigFileFormat).Serialize(pFileName, this);
      FileName = pFileName;
    }

    public string SerializeToString() {
      return GetSerializer(ConfigFileFormat.IbConfig).GetXmlString(this);
    }

    public byte[] SerializeToByteArray() {
      return System.Text.Encoding.UTF8.GetBytes(SerializeToString());
    }

    #endregion

    #region nested types

    /// <summary>One relational data source: name, ADO.NET provider, connection string and options.</summary>
    [Serializable]
    public class XmlRdbKey {
      public XmlRdbKey() { }
      public XmlRdbKey(string pName) { Name = pName; }

      [XmlAttribute("name")]
      public string Name { get; set; } = String.Empty;

      [XmlAttribute("databaseProduct")]
      public string DatabaseProductName {
        get { return DatabaseProduct.ToString(); }
        set { DatabaseProduct = String.IsNullOrEmpty(value) ? DatabaseProduct.Unknown : (DatabaseProduct)Enum.Parse(typeof(DatabaseProduct), value, true); }
      }

      [XmlIgnore]
      public DatabaseProduct DatabaseProduct { get; set; }

      [XmlElement("dataProvider")]
      public string DataProvider { get; set; } = String.Empty;

      [XmlElement("connection")]
      public string Connection { get; set; } = String.Empty;

      [XmlElement("probeAssemblyName")]
      public string[] ProbeAssemblyNames { get { return mProbeAssemblyNames ?? new string[0]; } set { mProbeAssemblyNames = value; } } private string[] mProbeAssemblyNames;

      [XmlElement("option")]
      public string[] Options { get { return mOptions ?? new string[0]; } set { mOptions = value; } } private string[] mOptions;

      [XmlElement("tag")]
      public string Tag { get; set; } = String.Empty;

      public override string ToString() { return Name; }
    }

    /// <summary>One web-service data source.</summary>
    [Serializable]
    public class XmlWsKey {
      public XmlWsKey() { }
      public XmlWsKey(string pName) { Name = pName; }

      [XmlAttribute("name")]
      public string Name { get; set; } = String.Empty;

      [XmlElement("wsdl")]
      public string Wsdl { get; set; } = String.Empty;

      [XmlElement("probeAssemblyName")]
      public string[] ProbeAssemblyNames { get; set; } = new string[0];

      [XmlElement("tag")]
      public string Tag { get; set; } = String.Empty;
      [XmlElement("url")] public string Url { get; set; } = String.Empty;

      public override string ToString() { return Name; }
    }

    /// <summary>The rdbKeys; the string indexer answers null for an unknown name.</summary>
    [Serializable]
    public class RdbKeyCollection : List<XmlRdbKey> {
      public XmlRdbKey this[string pName] {
        get { return Find(k => String.Equals(k.Name, pName, StringComparison.OrdinalIgnoreCase)); }
      }
    }

    /// <summary>The wsKeys; the string indexer answers null for an unknown name.</summary>
    [Serializable]
    public class WsKeyCollection : List<XmlWsKey> {
      public XmlWsKey this[string pName] {
        get { return Find(k => String.Equals(k.Name, pName, StringComparison.OrdinalIgnoreCase)); }
      }
    }

    /// <summary>How clients reach the persistence server.</summary>
    [Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
    public class RemotingInfo {
      [XmlElement("communicationsTechnology")]
      public string CommunicationsTechnologyName {
        get { return CommunicationsTechnology == CommunicationsTechnology.Wcf ? "WCF" : CommunicationsTechnology.ToString(); }
        set { CommunicationsTechnology = String.IsNullOrEmpty(value) ? CommunicationsTechnology.Remoting : (CommunicationsTechnology)Enum.Parse(typeof(CommunicationsTechnology), value, true); }
      }

      [XmlIgnore]
      public CommunicationsTechnology CommunicationsTechnology { get; set; }

      [XmlElement("remotePersistenceEnabled")]
      public bool RemotePersistenceEnabled { get; set; }

      [XmlElement("remoteBaseUrl")]
      public string RemoteBaseUrl { get; set; }

      [XmlElement("serverPort")]
      public int ServerPort { get; set; }

      [XmlElement("serviceName")]
      public string ServiceName { get; set; } = "PersistenceService";

      [XmlElement("proxyName")]
      public string ProxyName { get; set; }

      [XmlElement("proxyPort")]
      public int ProxyPort { get; set; }

      [XmlElement("serverDetectTimeoutMilliseconds")]
      public int ServerDetectTimeoutMilliseconds { get; set; } = 2000;

      [XmlElement("sessionEncryptionKey")]
      public string SessionEncryptionKey { get; set; }
    }

    /// <summary>The server push (notification) service.</summary>
    [Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
    public class NotificationServiceInfo {
      [XmlElement("enabled")]
      public bool Enabled { get; set; }

      [XmlElement("serverPort")]
      public int ServerPort { get; set; }

      [XmlElement("clientPort")]
      public int ClientPort { get; set; }
    }

    /// <summary>Where a client application looks for updates of itself.</summary>
    [Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
    public class AppUpdaterInfo {
      [XmlElement("updateUrl")]
      public string UpdateUrl { get; set; }

      [XmlElement("versionFileName")]
      public string VersionFileName { get; set; }

      [XmlElement("appLauncher")]
      public string AppLauncher { get; set; }
    }

    /// <summary>Diagnostic switches.</summary>
    [Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
    public class DebugInfo {
      [XmlElement("logSql")]
      public bool LogSql { get; set; }
    }

    #endregion

    private static FensaFenConfig msInstance;
    private static readonly object msLock = new object();
    private static string msConfigFileLocation;
    private static Assembly msConfigFileAssembly;

    [NonSerialized]
    private string mFileName;
    [NonSerialized]
    private List<string> mTryList = new List<string>();
    private bool mIsDefaultVersion;
  }
}
