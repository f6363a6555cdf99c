/*
 * Holds the application-wide configuration as one lazily created shared instance. The first read
 * of Instance runs Initialize under a lock. InitializeFromSource tries an explicitly set assembly,
 * then (outside design time) a loose file and the application's own assembly, and falls back to a
 * default built from the host address. Once the instance is stored, the license is loaded,
 * settings are constrained and forced by VerifyInstance, and FensaFenConfigInitialized fires.
 * Sections are created lazily, and ShouldSerialize methods omit default or empty content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using FensaFen.Core;
using System.ComponentModel;
using System.Collections.ObjectModel;
using FensaFen.Core.Configuration;
using FensaFen.Core.Composition;
using System.Windows;

namespace FensaFen.Core {
  #region FensaFenConfig class

  /// <summary>
  /// This class provides all of the application level confguration information used by FensaFen<br /> 
  /// objects.
  /// </summary>
  [XmlRoot(Namespace = FensaFenConfig.CfgNamespace),
  XmlType("fensafen.configuration")]
  public class FensaFenConfig : ICloneable {

    #region New Code

    public const string CfgNamespace = "http://schemas.fensafen.example/2010/FensaFenConfig";
    public const string BaseFileName = "app.config";
    public const string CurrentName = "fensafen.configuration";
    public const string CurrentVersion = "6.00";
    
    /// <summary>
    /// Occurs after the first instance of an <see cref="FensaFenConfig"/> is initialized.
    /// </summary>
    public static event EventHandler FensaFenConfigInitialized;

    /// <summary>
    /// Probe messages gathered while searching for a configuration; InitializeFromSource replaces
    /// this list with the one it filled.
    /// </summary>
    List<String> _tryList = new List<string>();

    #endregion

    #region Constructors

    /// <summary>
    /// FensaFenConfig constructor.
    /// </summary>
    public FensaFenConfig() {
      Version = CurrentVersion;
      ProbeAssemblyNameWrapper = new SimpleElementCollection.Wrapper();
      // Must follow the wrapper assignment above, since the ProbeAssemblyNames setter writes into
      // ProbeAssemblyNameWrapper.
      ProbeAssemblyNames = new SimpleElementCollection();
      EdmKeys = new NamedElementCollection<EdmKeyElement>();
	  Verifiers = new FensaFen.Core.Configuration.NamedElementCollection<VerifierElement>();
    }
    #endregion

    #region Configuration properties

    /// <summary>
    /// This returns the single shared instance of the FensaFenConfig class.<br />
    /// This will be loaded from the configuration upon first invocation<br />
    /// or, if no such entry exists, it will contain the default configuration values.
    /// </summary>
    public static FensaFenConfig Instance {
      get {
        // Once the instance exists it is returned without locking; only early accesses go through
        // Initialize.
        if (__instance != null) return __instance;
        Initialize();
        return __instance;
      }
    }

    public static bool Initialized {
      get { return __initialized; }
    }

    public static string BaseAppDirectory {
      get { return null; }
    }

    public static Assembly ConfigFileAssembly {
      get {
        return __configFileAssembly;
      }
      // Only affects loading if set before Instance is first read; after that Initialize returns
      // early and keeps the stored instance.
      set {
        __configFileLocation = null;
        __configFileAssembly = value;
      }
    }

    public static bool IsSilverlight {
      get {
        return true;
      }
    }
    public static bool IsWebApplication {
      get { return false; }
    }


    /// <summary>
    /// Exception encountered during FensaFenConfig.Instance initialization.  Null if no exception.
    /// </summary>
    [Configuration.ConfigEditor(AllowEdit = false)]
    [XmlIgnore, EditorBrowsable(EditorBrowsableState.Never)]
    public Exception InitializationException { get; private set; }

    [Configuration.ConfigEditor(AllowEdit = false)]
    [XmlIgnore]
    public string FileName { get; internal set; }

    [ConfigEditor(IsVisible = false)]
    [XmlIgnore, EditorBrowsable(EditorBrowsableState.Never)]
    internal List<String> TryList {
      get { return _tryList; }
      private set { _tryList = value; }
    }

    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public bool IsDefaultVersion { get; internal set; }

    
    /// <summary>
    /// Location from which the current instance of the configuration was loaded.
    /// </summary>
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public object LoadedFrom { get; internal set; }

    #endregion

    #region ICloneable interface

    /// <summary>
    /// Clone this instance of FensaFenConfig and returns the clone as the result.
    /// </summary>
    /// <returns>object</returns>
    public object Clone() {
      // Round-tripping through the configuration string yields a separate copy of the serialized
      // members. The XmlIgnore members below are copied by hand, and TryList ends up as the same
      // list object, not a copy.
      var serialized = ConfigHelper.SerializeToIbConfigString(this);
      var result = ConfigHelper.DeserializeFromIbConfigString(serialized);
      result.LoadedFrom = this.LoadedFrom;
      result.FileName = this.FileName;
      result.TryList = this.TryList;
      return result;
    }
    #endregion


    /// <summary>
    /// Version of this configuration section.
    /// </summary>
    [Configuration.ConfigEditor(AllowEdit = false)]
    [DescriptionAttribute("Version of this configuration section."), XmlAttribute("version")]
    public string Version { get; set; }

    #region Encapsulated sections

    

    /// <summary>
    /// Logging information - Applicable to both Client and Server
    /// </summary>
    [DescriptionAttribute("Logging information - Applicable to both Client and Server")]
    [XmlElement("logging")]
    public LoggingElement Logging {
      // Created on first read so callers never get null.
      get {
        if (_logging == null) {
          _logging = new LoggingElement();
        }
        return _logging;
      }
      set {
        _logging = value;
      }
    }

    public bool ShouldSerializeLogging() {
      // Reads the field rather than the property so the check creates no section; a section equal
      // to a freshly constructed LoggingElement is left out of the XML.
      return _logging != null && !(_logging.IsNullInstance);
    }


    /// <summary>
    /// Object Server information - Applicable to both Client and Server
    /// </summary>
    [DescriptionAttribute("Object Server information - Applicable to both Client and Server")]
    [XmlElement("objectServer")]
    public ObjectServerElement ObjectServer {
      get {
        if (_objectServer == null) {
          _objectServer = new ObjectServerElement();
        }
        return _objectServer;
      }
      set {
        _objectServer = value;
      }
    }

    public bool ShouldSerializeObjectServer() {
      // Same rule as ShouldSerializeLogging: a missing or all-default object server is not
      // written.
      return _objectServer != null && !(_objectServer.IsNullInstance);
    }


    [DescriptionAttribute("Data source information - Applicable to both Client and Server")]
    [XmlArray("edmKeys")]
    [XmlArrayItem("edmKey")]
    public NamedElementCollection<EdmKeyElement> EdmKeys { get; set; }

    public bool ShouldSerializeEdmKeys() {
      return EdmKeys != null && EdmKeys.Count > 0;
    }

    [DescriptionAttribute("Verifier information - Applicable to both Client and Server. ")]
    [XmlArray("verifiers")]
    [XmlArrayItem("verifier")]
    public NamedElementCollection<VerifierElement> Verifiers { get; set; }

	public bool ShouldSerializeVerifiers() {
		return Verifiers != null && Verifiers.Count > 0;
	}

    #endregion

    #region Non-serialized properties


    [DescriptionAttribute("Names of assemblies to search for dynamically loaded types - Applicable to both Client and Server")]
    [XmlIgnore]
    public SimpleElementCollection ProbeAssemblyNames {
      get {
        return ProbeAssemblyNameWrapper.WrappedCollection;
      }
      set {
        ProbeAssemblyNameWrapper.WrappedCollection = value;
      }
    }

    [ConfigEditor(IsVisible = false)]
    [XmlArray("probeAssemblyNames")]
    [XmlArrayItem("probeAssemblyName")]
    public SimpleElementCollection.Wrapper ProbeAssemblyNameWrapper { get; set; }

    public bool ShouldSerializeProbeAssemblyNameWrapper() {
      return ProbeAssemblyNames != null && ProbeAssemblyNames.Count > 0;
    }

    #endregion

    #region Initialize and VerifyInstance

    private static void Initialize() {
      // A thread that waited here while another finished sees __instance set and returns at once,
      // skipping the steps after the lock.
      lock (__lock) {
        if (__instance != null) {
          return;
        }

        TraceFns.WriteLine("Initializing configuration ...");

        FensaFenConfig aInstance;
        aInstance = InitializeFromSource();
        if (aInstance.IsDefaultVersion) {
          // Appended after the probe messages, so AssertNonDefaultVersion lists this warning last.
          aInstance.TryList.Add("Warning: No .config file found - using default configuration.");
        }

        // Published before the license loads, so code reached from LoadLicense that reads Instance
        // gets this object instead of re-entering Initialize.
        __instance = aInstance;
 

        // Each status message is traced, and any exception reported is kept in this instance's
        // InitializationException.
        AuthHelper.Instance.LoadLicense((msg, e) => aInstance.InitializationStatusCallback(msg, e));


      }

      // Runs after the license load because constraining does nothing unless
      // AuthHelper.LicenseLoaded is true.
      __instance.ConstrainSettingsBasedOnLicense();
      __instance.VerifyInstance();

      OnFensaFenConfigInitialized();

    }


    private static void OnFensaFenConfigInitialized() {
      // Set before handlers run, so a handler reading Initialized sees true. Copying the delegate
      // to a local keeps a concurrent unsubscribe from leaving null between the check and the
      // call.
      __initialized = true;
      var handler = FensaFenConfigInitialized;
      if (handler != null) handler(null, EventArgs.Empty);
    }

    private void ConstrainSettingsBasedOnLicense() {
      if (!AuthHelper.LicenseLoaded) return;
      if (ObjectServer != null) ObjectServer.ConstrainSettingsBasedOnLicense();
    }

    // assuming __lock has been acquired
    private static FensaFenConfig InitializeFromSource() {
      FensaFenConfig aInstance = null;
      var tryList = new List<string>();
      Assembly entryAssembly = null;

      // An assembly given through ConfigFileAssembly is searched first, even in a design tool.
      if (aInstance == null && __configFileAssembly != null) {
        aInstance = ConfigHelper.DeserializeFromAssembly(__configFileAssembly, tryList);
      }

      // In a design tool only that assembly is tried; the loose file and the entry assembly are
      // skipped.
      if (!(DesignTimeExecution)) {
        if (aInstance == null) {
          aInstance = ProbeLooseFile(tryList);
        }
        if (aInstance == null) {
          entryAssembly = GetEntryAssembly();
          aInstance = ConfigHelper.DeserializeFromAssembly(entryAssembly, tryList);
        }
      }

      if (aInstance == null) {
        aInstance = GetDefaultInstanceForEnvironment();
      }
      // The messages from every attempt replace the constructor's list, whichever source
      // succeeded.
      aInstance._tryList = tryList;
      return aInstance;
    }

    private static Assembly GetEntryAssembly() {
      // The assembly that holds the running Application subclass.
      return Application.Current.GetType().Assembly;
    }


    private static FensaFenConfig ProbeLooseFile(List<string> tryList) {
      var s = XapFns.GetConfigFileAsString();
      // A missing or empty file yields null so the next source is tried.
      if (!String.IsNullOrEmpty(s)) {
        return ConfigHelper.DeserializeFromString(s);
      }
      return null;
    }
    
    private void VerifyInstance() {
      if (!(DesignTimeExecution)) {
		// Outside design time these two values are forced on, whatever the loaded configuration
		// said.
		ObjectServer.UseDCS = true;
		ObjectServer.ClientSettings.IsDistributed = true;
      }
    }

    private static FensaFenConfig GetDefaultInstanceForEnvironment() {
      var config = new FensaFenConfig();
      // Only this path marks a configuration as default; Initialize then adds a warning to
      // TryList.
      config.IsDefaultVersion = true;

      // In a design tool the default is returned without object server settings.
      if (DesignTimeExecution) return config;

      var uri = Application.Current.Host.Source;
      if (uri != null) {
        // if we're running from a web site, then our URI will look like this:
        // http://localhost:2259/TempEntityWeb/ClientBin/SilverlightApplication17.xap?cacheBuster=1
        // in which case we want to extract the root from .../ClientBin
        var rootAppPath = String.Empty;
        // Take the path "/Shop/ClientBin/Main.xap": the index is 5, Substring(1, 5) gives "Shop/",
        // and the service name becomes "Shop/EntityService.svc". When "/ClientBin" is absent or
        // starts the path, the index is -1 or 0, and the service name is just "EntityService.svc".
        var iClientBin = uri.AbsolutePath.IndexOf("/ClientBin", StringComparison.OrdinalIgnoreCase);
        if (iClientBin > 0) {
          rootAppPath = uri.AbsolutePath.Substring(1, iClientBin);
        }
        // Holds only scheme and host; the port travels separately in ServerPort, and
        // ObjectServerElement.ToString joins them again.
        var baseUrl = String.Format("{0}://{1}", uri.Scheme, uri.Host);
        var serviceName = String.Format("{0}{1}", rootAppPath, "EntityService.svc");

        config._objectServer = new ObjectServerElement {
          ClientSettings = new ClientSettingsElement { IsDistributed = true },
          RemoteBaseUrl = baseUrl,
          ServiceName = serviceName,
          ServerPort = uri.Port,
          UseDCS = true
        };
      }

      return config;

    }

    internal static bool DesignTimeExecution {
      get { return DesignerProperties.IsInDesignTool; }
    }
    #endregion

    public static void AssertNonDefaultVersion(bool throwIfDefault = false) {
      var config = Instance;
      // A configuration loaded from any source returns at once.
      if (!config.IsDefaultVersion) return;
      var info = string.Empty;
      for (var i = 0; i < config.TryList.Count; i++) {
        // Entries are numbered from 1, one per line, for example "1) first\n2) second\n".
        info += String.Format("{0}) {1}\n", i + 1, config.TryList[i]);
      }
      // The numbered probe list becomes part of the message; the exception is thrown only when
      // throwIfDefault is true.
      if (throwIfDefault) throw new FensaFenException("Unable to obtain a valid configuration file.\n\nProbing path: \n" + info);
    }


    internal ReadOnlyCollection<string> GetAllProbeAssemblyNames() {
      return CompositionHost.Instance.ProbeAssemblyNames; 
    }
    
    /// <summary>
    /// The factory reads Instance, so the first GetAllTypes call can trigger configuration loading.
    /// Types come from the probe names held by CompositionHost, not from ProbeAssemblyNames above.
    /// </summary>
    private static LazyRecomposable<IEnumerable<Type>> _allTypes = new LazyRecomposable<IEnumerable<Type>>(
        () => {
          return ReflectionFns.GetTypes(Instance.GetAllProbeAssemblyNames());
        });

    internal static IEnumerable<Type> GetAllTypes() {
      return _allTypes.Value;
    }


    
    internal void InitializationStatusCallback(String msg, Exception e) {
      TraceFns.WriteLine(msg);
      // A null exception never clears one recorded earlier, so the last non-null exception
      // reported is kept.
      if (e != null) {
        InitializationException = e;
      }
    }


    private LoggingElement _logging;
    private ObjectServerElement _objectServer;

    private static object __lock = new object();
    private static FensaFenConfig __instance = null;
    private static string __configFileLocation = null;
    private static Assembly __configFileAssembly = null;

    /// <summary>
    /// Set only by OnFensaFenConfigInitialized, after license loading and verification, so it can
    /// be false while __instance is already non-null.
    /// </summary>
    private static bool __initialized = false;

  }

  #endregion

}
