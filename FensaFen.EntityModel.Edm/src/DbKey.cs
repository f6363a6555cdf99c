/*
 * Locates, by key name, a DbContext or EntityManager subtype in the probe assemblies, then creates
 * a context through a builder chosen for that type to obtain and cache the Entity Framework
 * metadata workspace. Each constructor calls Initialize, which runs FindModelAssembly before
 * CreateContext; that order matters because CreateContext reaches Builder, which needs
 * _searchType. When no connection string is configured, the key name is passed to the builder
 * instead, and the default connection factory is checked once for a missing SQL Express instance.
 * The non-serialized fields hold lazily built helpers and state that are rebuilt rather than
 * carried through serialization.
 */
using System;
using System.Configuration;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Core.Configuration;
using FensaFen.Core.Reflection;
using Microsoft.Win32;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// DataSourceKey for connecting to EF Code First models.
  /// </summary>
  [Serializable]
  public class DbKey : EdmKey {
    /// <summary>
    /// Set only at the end of a successful Initialize, so repeat calls return at once while a
    /// failed initialization leaves it false.
    /// </summary>
    [NonSerialized]
    private bool _initialized;
    /// <summary>
    /// True while no connection string is configured; CreateContext runs ValidateCFConnection only
    /// while this holds, and Initialize clears it after the first context is built.
    /// </summary>
    [NonSerialized]
    private bool _requiresCFValidation;
    /// <summary>
    /// The matched DbContext or EntityManager type, set by FindModelAssembly and read by Builder,
    /// so Builder cannot be used before FindModelAssembly has run.
    /// </summary>
    [NonSerialized]
    private Type _searchType;
    [NonSerialized]
    private IDbContextBuilder _builder;
    /// <summary>
    /// Compiled getter for the adapter's ObjectContext property, built on first use by
    /// GetObjectContext and reused for every context.
    /// </summary>
    [NonSerialized]
    private Func<Object, Object> _objectContextGetter;

    /// <summary>
    /// Constructs a Code First DbKey based on a corresponding element found in the application configuration section.
    /// </summary>
    /// <param name="keyElement">The EdmKeyElement corresponding to a DbKey configuration setting.</param>
    public DbKey(EdmKeyElement keyElement)
      : base(keyElement) {
      Initialize();
    }

    /// <summary>
    /// Constructs a DbKey with the specified data.
    /// </summary>
    /// <param name="name">DataSource name</param>
    /// <param name="connectionString">DataSource connection string</param>
    /// <param name="logTraceString">Whether to log the trace string</param>
    /// <param name="tag">Additional informational tag</param>
    public DbKey(String name, String connectionString, Boolean logTraceString, String tag)
      : base(name, connectionString, logTraceString, tag) {
      Initialize();
    }

    /// <summary>
    /// Constructs a DbKey from a ClientEdmKey.
    /// </summary>
    /// <param name="clientKey">The ClientEdmKey to use for the new DbKey</param>
    public DbKey(ClientEdmKey clientKey)
      : base(clientKey.Name, clientKey.ConnectionString, clientKey.LogTraceString, clientKey.Tag) {
      Initialize();
    }
    #region Gets model assembly, sets metadataWorkspace

    /// <summary>
    /// Initialize this EdmKey and set the MetadataWorkspace.  This method may be overridden by 
    /// derived classes to provide custom behavior
    /// </summary>
    protected override void Initialize() {
      if (_initialized) return;

      _requiresCFValidation = String.IsNullOrEmpty(ConnectionString);
      var hasCS = !_requiresCFValidation;
      TraceFns.WriteLine("Initializing DbKey for " + Name + ", connectionString = '" + ConnectionString + "'");
      try {
        // Reading this property loads the EF assembly, or throws if it cannot be found, before any
        // reflection over EF types.
        var dbContextInfoType = EFCodeFirstTypes.EntityFramework; // Force load of EF assembly
        FindModelAssembly();
        // Once the model assembly is found, hasCS is true, so later failures are rethrown
        // unchanged; only earlier failures with an empty connection string get the
        // missing-connection-string message, e.g. empty ConnectionString and no matching type
        // gives an InvalidOperationException wrapping the lookup error.
        hasCS = true;
        var objectContext = CreateContext();
        // Note - this forces the creation of the model, if not already done.
        _metadataWorkspace = objectContext.MetadataWorkspace;
        // Validation passed on this first context, so later CreateContext calls skip it.
        _requiresCFValidation = false;
      } catch (Exception e) {
        if (!hasCS) {
          var msg = string.Format("A connectionString was not found for Key '{0}'.  Provide a connection string in either the connectionStrings or EdmKeys in the application configuration file, or implement a custom IDataSourceKeyResolver.", Name);
          throw new InvalidOperationException(msg, e);
        } else
          throw;
      }

      _initialized = true;
    }
    #endregion

    #region CreateContext

    /// <summary>
    /// Builds a DbContext, validates the default connection on first use, extracts the underlying
    /// ObjectContext through the adapter getter, and wraps any failure as a connection-stage
    /// EntityServerException prefixed with the key name.
    /// </summary>
    internal override ObjectContext CreateContext() {
      try {
        var db = CreateDbContext();
        if (_requiresCFValidation) ValidateCFConnection();
        // Convert to interface so can retrieve the object context property
        var objc = GetObjectContext(db) as ObjectContext;
        // Lazy loading and proxy creation are turned off on every context this method returns.
        objc.ContextOptions.LazyLoadingEnabled = false;
        objc.ContextOptions.ProxyCreationEnabled = false;
        return objc;
      } catch (Exception e) {
        throw new EntityServerException("Key '" + Name + "': " + e.Message, e, PersistenceOperation.Connect, PersistenceFailure.Connection);
      }
    }
    #endregion

    #region DbConnectionString

    /// <summary>
    /// Returns the database connection string. 
    /// </summary>
    public override String DbConnectionString {
      get { return ConnectionString; }
    }
    #endregion

    #region DbProviderName

    /// <summary>
    /// Returns the name of the database provider corresponding to this DataSourceKey.
    /// </summary>
    public override String DbProviderName {
      get {
        // Returns the providerName of the connectionStrings entry whose name exactly equals Name,
        // or an empty string when there is no configuration or no such entry.
        var config = FensaFenConfig.Instance.Configuration;
        if (config == null) return String.Empty;
        var css = config.ConnectionStrings.ConnectionStrings.Cast<ConnectionStringSettings>();
        var cs = css.FirstOrDefault(s => s.Name == Name);
        if (cs == null) return String.Empty;
        return cs.ProviderName;
      }
    }
    #endregion

    #region Delegates

    private Func<Object, Object> GetObjectContext {
      get {
        if (_objectContextGetter == null) {
          // The property is found on the interface type loaded at runtime, then compiled once into
          // a delegate.
          var prop = EFCodeFirstTypes.IObjectContextAdapter.GetProperty("ObjectContext");
          _objectContextGetter = MemberInfoFns.BuildPropertyGet(prop);
        }
        return _objectContextGetter;
      }
    }
    #endregion

    #region Private methods

    private Object CreateDbContext() {
      // With an empty connection string the key name itself goes to the builder, e.g. key
      // "Northwind" with no configured string passes "Northwind".
      var connectionString = String.IsNullOrEmpty(ConnectionString) ? Name : ConnectionString;
      return Builder.CreateInstance(connectionString, DbProviderName);
    }

    private void FindModelAssembly() {
      // Both searches always run; if both match, the DbContext type wins over the EntityManager
      // type.
      var dbContextType = FindSubTypedDbContext();
      var entityManagerType = FindSubTypedEntityManager();
      if (dbContextType == null && entityManagerType == null) {
        var msg = "Error in DbKey " + Name + ": ";
        throw new FensaFenException(msg + "Unable to locate an assembly to correspond with this key. " +
          "No sub-typed DbContext or EntityManager found for this key name. " +
          "Check your debug log to see the probe assemblies in use to see if the assembly corresponding to this key name is present.");
      }
      _searchType = dbContextType ?? entityManagerType;
      _clientAssembly = _searchType.Assembly;
      var message = String.Format("DataSourceKey: '{0}' found in assembly '{1}' at {2}", Name, _clientAssembly.FullName, DateTime.Now.ToString());
      TraceFns.WriteLine(message);
    }

    private Type FindSubTypedDbContext() {
      // Each candidate is compared by its data source key name against the stripped base of Name;
      // the first match in enumeration order is taken.
      var baseName = DataSourceResolver.StripToBase(Name);
      var t = ReflectionFns.GetTypesImplementing(EFCodeFirstTypes.DbContext, CompositionHost.Instance.ProbeAssemblyNames)
        .FirstOrDefault(type => baseName.Equals(GetDataSourceKeyName(type)));
      if (t != null)
        TraceFns.WriteLine(String.Format("DBKey '{0}': Found DbContext '{1}'", Name, t.FullName));
      return t;
    }

    private Type FindSubTypedEntityManager() {
      var baseName = DataSourceResolver.StripToBase(Name);
      var t = ReflectionFns.GetTypesImplementing(typeof(FensaFen.EntityModel.EntityManager), CompositionHost.Instance.ProbeAssemblyNames)
        .FirstOrDefault(type => baseName.Equals(GetDataSourceKeyName(type)));
      return t;
    }

    private String GetDataSourceKeyName(Type t) {
      var keyName = EntityMetadata.GetDataSourceKeyName(t);
      // Types without an explicit key name match on their class name, e.g. NorthwindContext
      // matches a key whose base name is "NorthwindContext".
      if(String.IsNullOrEmpty(keyName)) return t.Name;
      return keyName;
    }

    private IDbContextBuilder Builder {
      get {
        if (_builder == null) {
          try {
            // The builder is created once per key for the matched type; any creation error is
            // rethrown with the key name in the message.
            _builder = DbContextBuilderFactory.GetBuilderByName(_searchType);
          }
          catch (Exception ex) {
            throw new FensaFenException("Error in DbKey " + Name + ": " + ex.Message, ex);
          }
          if (_builder.IsDynamicBuilder)
            TraceFns.WriteLine(String.Format("DBKey '{0}': Using DbContext dynamically generated from EntityManager '{1}'", Name, _searchType.FullName));
        }
        return _builder;
      }
    }

    private void ValidateCFConnection() {
      // The factory is read through reflection, so it is used dynamically; the check applies only
      // to a factory class named SqlConnectionFactory whose base string contains \SQLEXPRESS in
      // any letter case.
      dynamic defaultCF = EFCodeFirstTypes.DefaultConnectionFactory;
      bool isLocalDefaultInstance = defaultCF.GetType().Name == "SqlConnectionFactory" &&
        defaultCF.BaseConnectionString.ToUpper().Contains("\\SQLEXPRESS");
      if (isLocalDefaultInstance && !IsSqlExpressInstalled()) {
        var msg = "A connectionString was not found for this key.  " +
          "Code First conventions assume that SQLExpress will be used, but it is not installed. " +
          "You can provide a connection string in either the connectionStrings or EdmKeys in the application configuration file " +
          "or implement a custom IDataSourceKeyResolver, or you can override the Database.DefaultConnectionFactory if a connectionString is not wanted.";
        throw new FensaFenException(msg);
      }
    }

    private static bool IsSqlExpressInstalled() {
      // Check for SQLEXPRESS in the registry
      var path = @"SOFTWARE\Microsoft\Microsoft SQL Server\SQLEXPRESS";
      // Only the presence of the registry key is tested.
      RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path);
      return (regKey != null);
    }
    #endregion
  }
}
