/*
 * Represents an Entity Framework data source key: a named connection string that, on first use,
 * yields an ObjectContext, a MetadataWorkspace, the model's EntityContainer and the client
 * assembly carrying a matching DataSourceKeyNameAttribute. Initialize builds a context to trigger
 * metadata loading, keeps that context's workspace and loads the client assembly into it. The
 * _initializing flag stops the CreateContext call nested inside Initialize from starting
 * Initialize again. Contexts may instead share one open EntityConnection per session and key,
 * depending on the server settings. The init flags, workspace, container and assembly fields are
 * not serialized, so a deserialized key initializes again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Threading;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Core.Configuration;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm
{
  /// <summary>
  /// DataSourceKey that uses EntityFramework.
  /// </summary>
  [Serializable]
  public class EdmKey : ClientEdmKey
  {
    /// <summary>
    /// Read from the server settings on the first access to UsePersistentConnection and cached
    /// afterwards; unlike the fields below, it is serialized along with the key.
    /// </summary>
    private bool? _usePersistentConnection;

    [NonSerialized]
    private bool _initialized;

    /// <summary>
    /// True while an initialization run is in progress; CreateContext checks it so that the context
    /// built inside Initialize does not start another initialization.
    /// </summary>
    [NonSerialized]
    private bool _initializing;

    [NonSerialized]
    protected MetadataWorkspace _metadataWorkspace;

    [NonSerialized]
    private EntityContainer _entityContainer;

    [NonSerialized]
    protected Assembly _clientAssembly;

    ///<summary>
    /// Locates the <see cref = "EdmKey" /> configured under the given name, or returns null if there is none.
    ///</summary>
    ///<param name = "keyName">name of the configured key</param>
    public static EdmKey LocateEdmKey(string keyName) {
      var edmKeyElement = FensaFenConfig.Instance.EdmKeys[keyName];
      if (edmKeyElement == null) {
        return null;
      }
      return new EdmKey(edmKeyElement);
    }

    ///<summary>
    /// Constructs an <see cref = "EdmKey" /> from an <see cref = "EdmKeyElement" /> configuration element.
    ///</summary>
    ///<param name = "keyElement">configuration element</param>
    public EdmKey(EdmKeyElement keyElement) : base(keyElement) { }

    ///<summary>
    /// Constructs an <see cref = "EdmKey" /> from separate components.
    ///</summary>
    ///<param name = "name">Name of the key.  Must be unique for this <see cref = "EntityManager" />.</param>
    ///<param name = "connectionString">Connection string used to create <see cref = "EntityConnection" />.</param>
    ///<param name = "logTraceString">Whether events on this key should be traced.</param>
    ///<param name = "tag">An optional user data to associated with this key.</param>
    public EdmKey(string name, string connectionString, bool logTraceString, string tag)
      : base(name, connectionString, logTraceString, tag) { }

    /// <summary>
    /// Create an EdmKey from a ClientEdmKey
    /// </summary>
    public EdmKey(ClientEdmKey clientKey)
      : base(clientKey.Name, clientKey.ConnectionString, clientKey.LogTraceString, clientKey.Tag) { }

    protected bool UsePersistentConnection {
      get {
        if (!_usePersistentConnection.HasValue) {
          _usePersistentConnection = FensaFenConfig.Instance.ObjectServer.ServerSettings.UsePersistentDbConnectionPerSession;
        }
        return _usePersistentConnection.Value;
      }
    }

    internal virtual ObjectContext CreateContext() {
      ObjectContext context;
      try {
        // When Initialize itself calls CreateContext, the enclosing block has already set
        // _initializing, so this branch is skipped and the call goes straight to building the
        // context.
        if (!_initialized && !_initializing) {
          using (new BooleanUsingBlock(b => _initializing = b, true, _initialized)) {
            Initialize();
          }
        }
        context = CreateObjectContext();
        // Every context returned from here has lazy loading turned off.
        context.ContextOptions.LazyLoadingEnabled = false;
        // The default container name is set only after initialization has finished, so a context
        // built during initialization gets none from this key.
        if (_initialized && EntityContainer != null) {
          context.DefaultContainerName = EntityContainer.Name;
        }
        return context;
        
      }
      catch (MetadataException ex) {
        // Metadata failures get a message built from the artifact paths in the connection string;
        // every exception is rethrown as an EntityServerException marked as a Connect failure.
        throw new EntityServerException(GetMetadataErrorMessage(this), ex,
          PersistenceOperation.Connect, PersistenceFailure.Other);
      }
      catch (ArgumentException ex) {
        // An ArgumentException is reported as a missing or invalid connection string, with advice
        // that depends on whether the built-in default configuration is in use.
        var message = "The connection string for Key '" + Name + "' was not found or is invalid. ";
        if (FensaFenConfig.Instance.IsDefaultVersion) {
          message += " A default FensaFenConfig is in use and does not contain either connectionStrings or EdmKeys. Ensure a valid configuration file containing connection information is present, or implement a custom IDataSourceKeyResolver. ";
        } else {
          message += " Check that either a connectionStrings element or EdmKey is defined for this key in the configuration file, or implement a custom IDataSourceKeyResolver. ";
        }
        throw new EntityServerException(message, ex,
          PersistenceOperation.Connect, PersistenceFailure.Other);

      }
      catch (Exception ex) {
        // Any other failure keeps its own message, prefixed with the key name.
        throw new EntityServerException("Key '" + Name + "': " + ex.Message, ex,
          PersistenceOperation.Connect, PersistenceFailure.Other);
      }
    }
    private ObjectContext CreateObjectContext() {
      ObjectContext result;
      // With persistent connections, each context wraps the session's shared, already opened
      // EntityConnection; otherwise each context gets its own connection built from the connection
      // string.
      if (UsePersistentConnection) {
        var entityConnection = GetOrCreatePersistentEntityConnection();
        result = new ObjectContext(entityConnection);
      } else {
        result = new ObjectContext(ConnectionString);
      }
      return result;
    }

    private EntityConnection GetOrCreatePersistentEntityConnection() {
      var pc = GetOrCreatePersistentConnection();

      // lock
      pc.Lock();
      var entityConnection = pc.EntityConnection;
      if (entityConnection == null) {
        entityConnection = new EntityConnection(ConnectionString);
        pc.EntityConnection = entityConnection;
        entityConnection.Open();
      }
      return entityConnection;
    }

    protected PersistentConnection GetOrCreatePersistentConnection() {
      var session = SessionBundle.CurrentSessionBundle;
      // Locking the session bundle makes concurrent callers within one session get the same
      // PersistentConnection entry for this key's Name.
      lock (session) {
        var info = session.GetServerSessionInfo();
        var pc = info.PersistentConnectionMap.GetOrCreate(Name);
        return pc;
      }
    }

    private static string GetMetadataErrorMessage(EdmKey key) {
      var ecsb = new EntityConnectionStringBuilder(key.ConnectionString);
      var metadataPaths = ecsb.Metadata.Split('|');
      var metadataFiles = metadataPaths.Select(m => {
        var ind = m.LastIndexOf('/');
        if (ind == -1) ind = m.LastIndexOf('\\');
        return m.Substring(ind + 1);
      }).ToArray();

      // Any count other than three gets the count message.
      if (metadataFiles.Count() != 3) {
        return String.Format("The connection string for key '{0}' does not contain the correct number of metadata artifact files (csdl, msl, ssdl).  " +
          "All three files should be listed in the connection string and available as resources in an assembly or loose in the output directory.", key.Name);
      } else {
        var modelName = metadataFiles.First();
        // The root name is the first file name without its last extension, so Model.csdl yields
        // Model.
        modelName = modelName.Substring(0, modelName.LastIndexOf('.'));
        return String.Format("The model's metadata artifact files (csdl, msl, ssdl) are either invalid or could not be found, " +
          "either as resources in an assembly or loose in the output directory.  " +
          "Perhaps you have multiple assemblies containing the same metadata. " +
          "Check the connection string for key '{0}', which says the artifact filenames are {1}, {2}, and {3}. " +
          "Do these names match the actual artifact filenames? " +
          "All three root names (e.g., '{4}') should be the same and match the edmx filename unless you changed them deliberately.",
          key.Name, metadataFiles[0], metadataFiles[1], metadataFiles[2], modelName);
      }
    }

    public EntityContainer EntityContainer {
      get {
        if (_entityContainer == null) {
          _entityContainer = GetEntityContainer(this);
        }
        return _entityContainer;
      }
    }

    private static EntityContainer GetEntityContainer(EdmKey key) {
      var workspace = key.MetadataWorkspace;
      var containers = workspace.GetItems<EntityContainer>(DataSpace.CSpace);
      // Exactly one conceptual-space container is accepted; zero or several both raise an
      // EntityServerException.
      if (containers.Count == 1) {
        return containers[0];
      } else {
        throw new EntityServerException("MetadataWorkspaces with multiple EntityContainers are not currently supported");
      }
    }

    internal MetadataWorkspace MetadataWorkspace {
      get {
        if (_metadataWorkspace == null) {
          // Reading the workspace forces initialization, which builds a context from the
          // connection string to load the metadata.
          Initialize();
        }
        return _metadataWorkspace;
      }
    }

    internal Assembly ClientAssembly {
      get {
        if (_clientAssembly == null) {
          Initialize();
        }
        return _clientAssembly;
      }
    }

    /// <summary>
    /// Returns the underlying provider connection string.
    /// </summary>
    public virtual string DbConnectionString {
      get {
        // The entity connection string is parsed again on every read, so the value always follows
        // the current ConnectionString.
        var ecsb = new EntityConnectionStringBuilder(ConnectionString);
        return ecsb.ProviderConnectionString;
      }
    }

    /// <summary>
    /// Returns the underlying provider name.
    /// </summary>
    public virtual string DbProviderName {
      get {
        var ecsb = new EntityConnectionStringBuilder(ConnectionString);
        return ecsb.Provider;
      }
    }

    protected virtual void Initialize() {
      if (_initialized)
        return;

      // Must create ObjectContext first because it triggers loading
      // metadata via the connection string.
      var tempContext = CreateContext();
      // When _clientAssembly is already set, this step is skipped and only the flag is raised;
      // otherwise loading the client assembly adds its CLR types to the context's workspace.
      if (_clientAssembly == null) {
        _metadataWorkspace = tempContext.MetadataWorkspace;
        _clientAssembly = FindClientAssembly();
        _metadataWorkspace.LoadFromAssembly(_clientAssembly);
      } 
      // Set only after every step above succeeds; an exception leaves the key uninitialized, so
      // the next call tries again.
      _initialized = true;
    }

    private void TEST_CODEFIRST() {
      // Create edm metadata model
      var serverMetadata = EntityMetadataBuilder.BuildEntityModelMetadata(_metadataWorkspace);

      var serClientModelMetadata = new MemoryStream();
      SerializationFns.Save(serverMetadata, serClientModelMetadata, false, null, true);
      serClientModelMetadata.Position = 0;
      var restoredClientMetadata = (EntityModelMetadata)SerializationFns.Restore(
        typeof(EntityModelMetadata), serClientModelMetadata, true, null, true);
      SerializationFns.Save(serverMetadata, "c:/temp/" + Name + ".ibmmx", null, false);

      var comparer = new EntityModelMetadataComparer(serverMetadata, restoredClientMetadata);
      var comparison = comparer.ComparisonResults;
      EntityMetadataStore.Instance.MergeEntityModelMetadata(restoredClientMetadata);
    }

    private Assembly FindClientAssembly() {
      TraceFns.WriteLine("DataSourceKey probing started at " + DateTime.Now);
      // Collects every DataSourceKeyNameAttribute on types in the probe assemblies, each paired
      // with its type's assembly; finding none at all is an error.
      var tplList = ReflectionFns.GetTypeLevelAttributes(
        typeof(DataSourceKeyNameAttribute), CompositionHost.Instance.ProbeAssemblies);
      var edmKeyMessage = "Error in EdmKey " + Name + ": ";
      if (!tplList.Any()) {
        throw new ArgumentException(edmKeyMessage + "Unable to locate any type with a DataSourceKeyNameAttribute.  " +
          "Check that the assembly containing your domain model is available in either the bin/exe folder or the GAC. " +
          "If you've modified the CompositionHost.SearchPatterns, be sure that the model assembly is also included in the search.  " +
          "Also check the debug log as it will contain a message showing all the probe assemblies in use.");
      }
      var tplPair = tplList.Select(tpl => {
        return new { AttrName = ((DataSourceKeyNameAttribute)tpl.Item1).Name, tpl.Item2 };
      });

      // Need a fail back
      var name = Name;
      // case insensitive match
      var anon = tplPair.FirstOrDefault(a => String.Compare(a.AttrName, name, StringComparison.OrdinalIgnoreCase) == 0);
      // If no case-insensitive match on the full Name is found, the code compares the name
      // returned by DataSourceResolver.StripToBase in the same way, and throws an
      // ArgumentException if that also fails. When several attributes carry the same name, the
      // first match wins.
      if (anon == null) {
        // try strip off version suffix to equal to the dataSourceKey argument
        name = DataSourceResolver.StripToBase(Name);
        anon = tplPair.FirstOrDefault(a => String.Compare(a.AttrName, name, StringComparison.OrdinalIgnoreCase) == 0);
        if (anon == null) {
          throw new ArgumentException(edmKeyMessage + "Unable to locate an assembly to correspond with this key. " +
            "Check your debug log to see the probe assemblies in use to see if the assembly corresponding to this key name is present.");
        }
      }
      var clientAssembly = anon.Item2;

      var message = String.Format("DataSourceKey: '{0}' found in assembly '{1}' at {2}", Name, clientAssembly.FullName, DateTime.Now);
      TraceFns.WriteLine(message);
      return clientAssembly;
    }

    #region Other overrides

    /// <summary>
    /// See <see cref="Object.Equals(object)"/>.
    /// </summary>
    public override bool Equals(object pObject) {
      var edmKey = pObject as EdmKey;
      if (edmKey == null) return false;

      // The comparison is case-sensitive and ordinal here, unlike the assembly lookup. A null Tag
      // equals only another null Tag.
      if (!edmKey.Name.Equals(Name)) return false;
      if (!edmKey.ConnectionString.Equals(ConnectionString)) return false;
      if (!String.Equals(edmKey.Tag, Tag)) return false;

      return true;
    }

    /// <summary>
    /// See <see cref="Object.GetHashCode"/>.
    /// </summary>
    public override int GetHashCode() {
      // This combines the same three fields Equals compares, keeping equal keys hashing alike. A
      // null Tag contributes zero.
      return Name.GetHashCode() ^ ConnectionString.GetHashCode() ^ (Tag == null ? 0 : Tag.GetHashCode());
    }
    #endregion
  }
}
