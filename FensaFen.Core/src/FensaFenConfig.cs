using FensaFen.Core.Configuration;
using FensaFen.Core.Reflection;
using FensaFen.Core.Composition;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Reflection;
using System.Collections.ObjectModel;

namespace FensaFen.Core {

  /// <summary>
  /// The FensaFenConfig provides the settings for various configurable parts of the FensaFen framework.
  /// The framework exposes a singleton of this  class as the <see cref="Instance"/> property.
  /// Settings may be provided via an optional <c>fensafen.config</c> file which should be
  /// located in the root of your application.
  /// </summary>
  [XmlType("fensafen.configuration")]
  [XmlRoot(Namespace = FensaFenConfig.CfgNamespace)]
  public partial class FensaFenConfig : ICloneable {

    #region Configuration Element Name constants

    /// <summary>
    /// The XML namespace.
    /// </summary>
    public const string CfgNamespace = "http://schemas.fensafen.example/2010/FensaFenConfig";

    #region Section Element name constants

    /// <summary>
    /// The base file name.
    /// </summary>
    public const string BaseFileName = "app.config";

    /// <summary>
    /// The current (new) name for the FensaFen configuration section stored in an 'app.config' file.
    /// </summary>
    public const string CurrentName = "fensafen.configuration";

    /// <summary>
    /// The current version.
    /// </summary>
    public const string CurrentVersion = "6.00";
    #endregion

    #endregion

    #region Cfg Instance singleton property

    /// <summary>
    /// This event will be raised when the Instance property first returns the completely initialized
    /// FensaFenConfig object.
    /// </summary>
    public static event EventHandler FensaFenConfigInitialized {
      // A subscriber that arrives after initialization is invoked at once instead of being queued,
      // so late subscribers are not left waiting for an event that will never fire again.
      add {
        if (Initialized) {
          value.Invoke(null, EventArgs.Empty);
          return;
        }
        _completed += value;
      }
      remove { _completed -= value; }
    }

    /// <summary>
    /// Returns the singleton instance of the current configuration.
    /// </summary>
    public static FensaFenConfig Instance {
      // Double-checked lock: the unlocked read serves the common case, and the second check inside
      // the lock stops two threads from both running Initialize.
      get {
        if (__instance != null)
          return __instance;
        lock (typeof(FensaFenConfig)) {
          if (__instance != null)
            return __instance;
          // Initialize sets __instance before OnFensaFenConfigInitialized raises the event, so
          // handlers that read Instance get the finished object without re-entering
          // initialization.
          Initialize();
          OnFensaFenConfigInitialized();
          return __instance;
        }
      }
    }

    /// <summary>
    /// Returns true if this configuration is fully initialized.
    /// </summary>
    public static bool Initialized { get { return __initialized; } }

    #endregion

    #region Cfg Initialization methods and event

    static event EventHandler _completed;

    internal static IEnumerable<Type> GetAllTypes() {
      return __allTypes.Value;
    }

    /// <summary>
    /// Evaluated on first use; the factory reads Instance, so it must not run during Instance's own
    /// initialization.
    /// </summary>
    private static LazyRecomposable<IEnumerable<Type>> __allTypes = new LazyRecomposable<IEnumerable<Type>>(() =>
    {
        var allTypes = ReflectionFns.GetTypes(Instance.GetAllProbeAssemblies());
        return allTypes;
    });


    /// <summary>
    /// Only a non-null exception is recorded, so a later message without an error leaves an earlier
    /// InitializationException in place.
    /// </summary>
    internal void InitializationStatusCallback(string msg, Exception e) {
      TraceFns.WriteLine(msg);
      if (e != null)
        InitializationException = e;
    }

    /// <summary>
    /// Returns the base directory of the current application domain.
    /// </summary>
    public static string BaseAppDirectory {
      get { return AppDomain.CurrentDomain.BaseDirectory; }
    }

    /// <summary>
    /// Returns the name of the current application domain's configuration file.
    /// </summary>
    public static string ConfigFileName {
      get { return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile; }
    }

    #endregion

    // class fields.
    private Configuration.ObjectServerElement _objectServer;
    private bool _isDefaultVersion;
    private object _loadedFrom;
    private System.Configuration.Configuration _configuration;
    private Configuration.LoggingElement _logging;

    private static object __lock = new object();
    /// <summary>
    /// Written only once the instance is fully built and verified.
    /// </summary>
    private static FensaFenConfig __instance = null;
    private static string __configFileLocation = null;
    private static Assembly __configFileAssembly = null;

    private static bool __initialized = false;

    private List<string> _tryList = new List<string>();

    #region Cfg Constructors

    /// <summary>
    /// The default constructor.
    /// </summary>
    public FensaFenConfig() {
      Version = CurrentVersion;
      ProbeAssemblyNameWrapper = new SimpleElementCollection.Wrapper();
      ProbeAssemblyNames = new SimpleElementCollection();
      Verifiers = new NamedElementCollection<VerifierElement>();
      InitPlatformProperties();
    }

    private void InitPlatformProperties() {
      EdmKeys = new NamedElementCollection<EdmKeyElement>();
    }
    #endregion

    #region Cfg Initialization methods

    /// <summary>
    /// Has an effect only when ConfigFileLocation was set; otherwise cfg keeps its incoming value.
    /// </summary>
    private static void InitializeFromLocation(ref FensaFenConfig cfg, ref List<string> tryList) {
      if (__configFileLocation != null) {
        cfg = ConfigHelper.DeserializeFromLocation(__configFileLocation, tryList);
      }
    }

    /// <summary>
    /// The AppDomain config file is tried first; the base directory is probed only if that yields
    /// nothing.
    /// </summary>
    private static void ProbeLooseFile(ref FensaFenConfig cfg, ref List<string> tryList) {
      var csFileName = ConfigFileName;
      if (!string.IsNullOrEmpty(csFileName)) {
        cfg = ConfigHelper.DeserializeFromFile(csFileName, tryList);
      }

      if (cfg == null) {
        cfg = ConfigHelper.DeserializeFromLocation(BaseAppDirectory, tryList);
      }
    }

    /// <summary>
    /// At design time the default keeps an empty logging element, so no log file name is assigned.
    /// </summary>
    private static void GetDefaultInstanceForEnvironment(ref FensaFenConfig cfg) {
      cfg = new FensaFenConfig();
      cfg._isDefaultVersion = true;
      if (AppEnv.Current.DesignTimeExecution)
        return;
      cfg.Logging = new LoggingElement { LogFile = "DevForceDebugLog.xml" };
    }

    private void VerifyInstance() {
      if (AppEnv.Current.DesignTimeExecution)
        return;
      UpdateLoggingInfo(this, _tryList);
    }
    #endregion

    #region Cfg Other public properties

    [EditorBrowsable(EditorBrowsableState.Never)]
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public Exception InitializationException { get; private set; }

    [ConfigEditor(AllowEdit = false)]
    [XmlIgnore]
    public String FileName { get; internal set; }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    internal List<string> TryList {
      get { return _tryList; }
      private set { _tryList = value; }
    }

    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public bool IsDefaultVersion {
      get { return _isDefaultVersion; }
      internal set { _isDefaultVersion = value; }
    }

    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public object LoadedFrom {
      get { return _loadedFrom; }
      internal set { _loadedFrom = value; }
    }

    /// <summary>
    /// Returns copy of the current configuration. The clone starts out as a deep copy of the current configurationmand can then be modified
    /// prior to initialization of the EntityManager, at which point changes are ignored.
    /// </summary>
    /// <returns>An object that is a copy of the current configuration.</returns>
    public object Clone() {
      // The deep copy is made by an XML round trip, so only members the serializer writes survive;
      // the XmlIgnore members are copied by hand below.
      var xml = ConfigHelper.SerializeToIbConfigString(this);
      var clone = ConfigHelper.DeserializeFromIbConfigString(xml);
      clone.LoadedFrom = LoadedFrom;
      clone.FileName = FileName;
      // The clone shares the same list object, so entries added through either instance show up in
      // both.
      clone.TryList = TryList; // no need for copy here.
      return clone;
    }
    #endregion

    #region Cfg Serialization members

    /// <summary>
    /// Gets or sets the Version of the configuration.
    /// </summary>
    [ConfigEditor(AllowEdit = false),
    XmlAttribute("version"),
    Description("Version of this configuration section.")]
    public String Version { get; set; }

    /// <summary>
    /// Gets or sets the object server settings.
    /// </summary>
    [XmlElement("objectServer"),
    Description("Object Server information - Applicable to both Client and Server")]
    public Configuration.ObjectServerElement ObjectServer {
      get { if (_objectServer == null) _objectServer = new ObjectServerElement(); return _objectServer; }
      set { _objectServer = value; }
    }

    /// <summary>
    /// Determines whether the <see cref="FensaFenConfig.ObjectServer"/> property will be serialized by the XmlSerializer.
    /// </summary>
    public bool ShouldSerializeObjectServer() {
      // A null or null-instance element is left out of the XML even though the getter always
      // returns an object.
      return !(_objectServer == null || _objectServer.IsNullInstance);
    }

    /// <summary>
    /// Gets or sets a <see cref="T:NamedElementCollection{VerifierElement}"/> of all named <see cref="IVerifier"/> instances.
    /// </summary>
    [XmlArray("verifiers"),
    XmlArrayItem("verifier"),
    Description("Verifier information - Applicable to both Client and Server. ")]
    public NamedElementCollection<VerifierElement> Verifiers { get; set; }

    /// <summary>
    /// Determines whether the <see cref="FensaFenConfig.Verifiers"/> property will be serialized by the XmlSerializer.
    /// </summary>
    public bool ShouldSerializeVerifiers() {
      return ((Verifiers != null) && (Verifiers.Count > 0));
    }

    /// <summary>
    /// Gets or sets a <see cref='T:SimpleElementCollection'/> containing the names of the assemblies to search for dynamically loaded types.
    /// </summary>
    [XmlIgnore,
    Description("Names of assemblies to search for dynamically loaded types - Applicable to both Client and Server")]
    public SimpleElementCollection ProbeAssemblyNames {
      // Reads and writes go through the wrapper, which is the member actually serialized;
      // ProbeAssemblyNameWrapper must be set before this property is used.
      get { return ProbeAssemblyNameWrapper.WrappedCollection; }
      set { ProbeAssemblyNameWrapper.WrappedCollection = value; }
    }

    /// <summary>
    /// Gets or sets a <see cref='T:WrappedSimpleElementCollection'/> containing the wrapped names of the assemblies to search for dynamically loaded types.
    /// </summary>
    [XmlArray("probeAssemblyNames"),
    XmlArrayItem("probeAssemblyName"),
    ConfigEditor(IsVisible = false)]
    public SimpleElementCollection.Wrapper ProbeAssemblyNameWrapper { get; set; }

    /// <summary>
    /// Determines whether the <see cref="FensaFenConfig.ProbeAssemblyNameWrapper"/> property will be serialized by the XmlSerializer.
    /// </summary>
    public bool ShouldSerializeProbeAssemblyNameWrapper() {
      return ((ProbeAssemblyNames != null) && (ProbeAssemblyNames.Count > 0));
    }
    #endregion

    #region Cfg initialization helpers

    /// <summary>
    /// Order matters: the source is picked first, the warning is added to its try list, logging
    /// paths are resolved, and only then is the instance published.
    /// </summary>
    private static void Initialize() {
      TraceFns.WriteLine("Initializing configuration ...");
      var config = InitializeFromSource();
      if (config._isDefaultVersion) {
        config.TryList.Add("Warning: No .config file found - using default configuration.");
      }
      config.VerifyInstance();
      __instance = config;
    }

    /// <summary>
    /// The flag is set before handlers run, so a subscriber added during a handler is invoked
    /// immediately rather than stored.
    /// </summary>
    private static void OnFensaFenConfigInitialized() {
      __initialized = true;
      var handler = _completed;
      if (handler != null) handler(null, EventArgs.Empty);
      // Licence loading and tracing setup are deferred until the composition host reports it is
      // initialized.
      CompositionHost.CompositionHostInitialized += CompositionHost_CompositionHostInitialized;
    }

    private static void CompositionHost_CompositionHostInitialized(object sender, EventArgs e) {
      Instance.FinishInitialization();
    }

    private void FinishInitialization() {
      // The callback goes through __instance, which is the same object as Instance when this runs.
      AuthHelper.Instance.LoadLicense((msg, e) => { __instance.InitializationStatusCallback(msg, e); });
      __instance.ConstrainSettingsBasedOnLicense();
      TraceFns.CompleteTracingInitialization();
    }

    /// <summary>
    /// Settings are constrained only when a licence actually loaded.
    /// </summary>
    private void ConstrainSettingsBasedOnLicense() {
      if (!AuthHelper.LicenseLoaded)
        return;

      if (ObjectServer != null) {
        ObjectServer.ConstrainSettingsBasedOnLicense();
      }
    }

    /// <summary>
    /// Returns an unitialized copy to allow "default" access even prior to ConfigurationManager initialization.
    /// </summary>
    /// <returns></returns>
    private static FensaFenConfig InitializeFromSource() {
      FensaFenConfig cfg = null;
      var tryList = new List<string>();

      InitializeFromLocation(ref cfg, ref tryList);

      if (cfg == null && __configFileAssembly != null) {
        cfg = ConfigHelper.DeserializeFromAssembly(__configFileAssembly, tryList);
      }

      if (!AppEnv.Current.DesignTimeExecution) {

        if (cfg == null) {
          ProbeLooseFile(ref cfg, ref tryList);
        }

        if (cfg == null) {
          var entryAssembly = AppEnv.Current.GetEntryAssembly();
          cfg = ConfigHelper.DeserializeFromAssembly(entryAssembly, tryList);
        }
      }

      if (cfg == null) {
        GetDefaultInstanceForEnvironment(ref cfg);
      }
      // The list replaces whatever the constructor set, so it records every probe attempted from
      // all sources.
      cfg._tryList = tryList;

      return cfg;
    }

    /// <summary>
    /// Errors on a configuration that was initialized with a default version - indicates no fensafen.config file was found
    /// </summary>
    /// <param name="throwIfDefault"></param>
    public static void AssertNonDefaultVersion(bool throwIfDefault = false) {
      // When throwIfDefault is false this method builds the probe text but has no visible effect.
      var instance = FensaFenConfig.Instance;
      if (instance.IsDefaultVersion) {
        var tryInfo = string.Empty;
        for (var i = 0; i < instance.TryList.Count; i++) {
          // Numbered from 1, e.g. "1) <first attempt>\n2) <second attempt>\n".
          tryInfo += string.Format("{0}) {1}\n", i + 1, instance.TryList[i]);
        }

        if (throwIfDefault) {
          throw new FensaFenException("Unable to obtain a valid configuration file.\n\nProbing path: \n" + tryInfo);
        }
      }
    }
    #endregion

    #region Cfg Other helper methods

    internal ReadOnlyCollection<Assembly> GetAllProbeAssemblies() {
        return CompositionHost.Instance.ProbeAssemblies;
    }
    #endregion

    #region Cfg Configuration Location management

    /// <summary>
    /// Gets or sets the <see cref="System.Reflection.Assembly"/> that is the source of any 'embedded' application
    /// configuration file - i.e. an 'fensafen.config' file that is manifest resource in your application.
    /// Note that you must have the same namespace as your assemblies manifest resource namespace.
    /// </summary>
    public static Assembly ConfigFileAssembly {
      get { return __configFileAssembly; }
      // The assembly and location settings exclude each other; setting one clears the other.
      set {
        __configFileLocation = null;
        __configFileAssembly = value;
      }
    }

    /// <summary>
    /// Gets or sets the base file location where the cfg will probe for an <c>'fensafen.config'</c> file.
    /// You need to set this property only in very special cases; normally the cfg is able
    /// to locate it's config file in the correct location.
    /// </summary>
    public static string ConfigFileLocation {
      get { return __configFileLocation; }
      set {
        __configFileAssembly = null;
        __configFileLocation = value;
      }
    }
    #endregion

    #region Cfg Other non-serialized properties

    /// <summary>
    /// Gets the associated <see cref="System.Configuration.Configuration"/> object if the underlying configuration data supports one.
    /// </summary>
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public System.Configuration.Configuration Configuration {
      // The result is cached after the first successful open; a null result is not cached, so the
      // file check is repeated on the next call.
      get {
        if (_configuration == null) {
          string fileName;
          if (LoadedFrom == null) {
            if (File.Exists(ConfigFileName)) {
              fileName = ConfigFileName;
            } else {
              return null;
            }
          } else if (LoadedFrom is string) {
            fileName = LoadedFrom as string;
          } else {
            // Any LoadedFrom value that is not a string is treated as an assembly, and its
            // embedded app.config is copied to a temporary file so ConfigurationManager can open
            // it.
            var asm = LoadedFrom as Assembly;
            fileName = Path.GetTempFileName();
            ReflectionFns.CopyFromAssembly(asm, BaseFileName, fileName, true);
          }

          // loaded from is either a string(location) or an EntryAssembly.
          var fileMap = new ExeConfigurationFileMap();
          fileMap.ExeConfigFilename = fileName;

          _configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(
              fileMap, ConfigurationUserLevel.None);
        }
        return _configuration;
      }
    }

    /// <summary>
    /// Gets or sets the logging configuration information.
    /// </summary>
    [XmlElement("logging"),
    Description("Logging information - Applicable to both Client and Server")]
    public LoggingElement Logging {
      get { if (_logging == null) _logging = new LoggingElement(); return _logging; }
      set { _logging = value; }
    }

    /// <summary>
    /// Determines whether the <see cref="Logging"/> property will be serialized by the XmlSerializer.
    /// </summary>
    public bool ShouldSerializeLogging() {
      return !(_logging == null || _logging.IsNullInstance);
    }

    #endregion

    #region Cfg Serialization members for platform properties

    /// <summary>
    /// Gets or sets a <see cref="NamedElementCollection{EdmKeyElement}"/> of all named <see cref="EdmKeyElement"/> instances.
    /// </summary>
    [
      XmlArray("edmKeys"),
      XmlArrayItem("edmKey"),
      Description("Data source information - Applicable to both Client and Server")]
    public NamedElementCollection<EdmKeyElement> EdmKeys { get; set; }

    /// <summary>
    /// Determines whether the <see cref="FensaFenConfig.EdmKeys"/> property will be serialized by the XmlSerializer.
    /// </summary>
    public bool ShouldSerializeEdmKeys() {
      return ((EdmKeys != null) && (EdmKeys.Count > 0));
    }
    #endregion

    #region Cfg Logging Helper

    private static void UpdateLoggingInfo(FensaFenConfig aInstance, List<string> tryList) {
      var fullName = aInstance.Logging.LogFile;

      // Rooted paths and empty names are kept as they are; only relative names are resolved.
      if (!string.IsNullOrEmpty(fullName) && !Path.IsPathRooted(fullName)) {
        fullName = GetFullyQualifiedLogFileName(fullName);
      }

      aInstance.Logging.FullyQualifiedLogFile = fullName;
      tryList.Add("Logging file: " + fullName);
    }

    private static string GetFullyQualifiedLogFileName(string logFile) {
      var locationDir = BaseAppDirectory;
      // For web apps, a bare file name goes into the first existing folder among App_Data\log, log
      // and App_Data, e.g. <base>\App_Data\log\debug.xml.
      if (AppEnv.Current.IsWebApplication) {
        var dir = Path.GetDirectoryName(logFile);
        // A name that already has a directory part is combined with the base directory without
        // probing.
        if (!string.IsNullOrEmpty(dir)) {
          return Path.Combine(locationDir, logFile);
        }

        var relativePaths = new[] { @"App_Data\log", "log", @"App_Data" };
        var name = relativePaths.Select(
            f => Path.Combine(locationDir, f)).FirstOrDefault(
                f => Directory.Exists(f));

        if (string.IsNullOrEmpty(name)) {
          // If none of those folders exists, the result is an empty string rather than a path.
          return string.Empty;
        }

        return Path.Combine(name, logFile);
      }
      return Path.Combine(locationDir, logFile);
    }
    #endregion

    #region Cfg Client/Server versions

    [Obsolete("Will be removed after 3/31/2013.")]
    public FensaFenConfig CreateClientVersion() {
      var bag = (FensaFenConfig)this.Clone();
      if (bag.ObjectServer == null) bag.ObjectServer = new ObjectServerElement();
      if (bag.ObjectServer.ClientSettings == null) {
        bag.ObjectServer.ClientSettings = new ClientSettingsElement();
      }
      // Establish default ObjectServer and EDM settings for Distributed clients.
      if (string.IsNullOrEmpty(bag.ObjectServer.RemoteBaseUrl) && bag.ObjectServer.ServiceKeys.Count == 0) {
        bag.ObjectServer.RemoteBaseUrl = "http://localhost";
        bag.ObjectServer.ServerPort = ObjectServerElement.DefaultServerPort;
        bag.ObjectServer.ServiceName = "EntityService";
      }
      bag.ObjectServer.ClientSettings.IsDistributed = true;
      // A client copy keeps no server settings, and its EDM connection entries are cleared below.
      bag.ObjectServer.ServerSettings = null;

      foreach (var edmKey in bag.EdmKeys) {
        edmKey.Connection = null; // remove all EDM connection entries. We don't want them, taking up space.
      }
      return bag;
    }

    [Obsolete("Will be removed after 3/31/2013.")]
    public FensaFenConfig CreateServerVersion() {
      var bag = (FensaFenConfig)this.Clone();
      if (bag.ObjectServer == null) bag.ObjectServer = new ObjectServerElement();

      if (string.IsNullOrEmpty(bag.ObjectServer.RemoteBaseUrl) && bag.ObjectServer.ServiceKeys.Count == 0) {
        bag.ObjectServer.RemoteBaseUrl = "http://localhost";
        bag.ObjectServer.ServerPort = ObjectServerElement.DefaultServerPort;
        bag.ObjectServer.ServiceName = "EntityService";
      }

      bag.ObjectServer.ClientSettings = null;
      return bag;
    }
    #endregion

    #region Cfg Misc Static helpers

    // used in testing.
    /// <summary>
    /// Creates a default instance of the FensaFenConfig loaded from a specific file and with a specific
    /// logging file and object server name.
    /// </summary>
    /// <param name="fileName">
    /// The specific path to the config file from which its is loaded.
    /// Note that this does effect the behavior of the config as constructed by this method.
    /// This is primarily used for testing.</param>
    /// <returns>A default <see cref="FensaFenConfig"/> instance.</returns>
    public static FensaFenConfig CreateDefaultInstanceLoadedFrom(string fileName) {
      // Only the name and source are set; nothing is read from fileName.
      var config = CreateDefaultInstance();
      config.FileName = fileName;
      config.LoadedFrom = fileName;
      return config;
    }

    // used in testing.
    internal static FensaFenConfig CreateDefaultInstance() {
      var config = new FensaFenConfig();
      config.Logging.LogFile = "DevForceDebugLog.xml";
      config.ObjectServer.RemoteBaseUrl = "http://localhost";
      config.ObjectServer.ServerPort = ObjectServerElement.DefaultServerPort;
      config.ObjectServer.ServiceName = "EntityService";
      return config;
    }
    #endregion
  }
}
