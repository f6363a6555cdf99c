using System;
using System.Collections.Generic;
using System.Linq;
#if !SILVERLIGHT
using System.Data;
#endif
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Core.Configuration;
using FensaFen.Core.Internal;
using FensaFen.Core.ServiceModel;
using FensaFen.EntityModel.Core;
using FensaFen.Core.NotNetClassic;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Provides the related instances used by the Extensible Service Layer to translate
  /// between a EntityType and its associated DataSourceKey and for specifing how
  /// Id's and concurrency values are to be generated for instances of that EntityType.
  /// </summary>
  /// <remarks>Typically, there is one DataSourceResolver for each EntityType served
  /// up in a given web service, though this is not a requirement.</remarks>

  [DataContract]
  public class DataSourceResolver {

    internal DataSourceResolver(String dataSourceExtension, Boolean onServer, CompositionContext compositionContext) {
      DataSourceExtension = dataSourceExtension;
      OnServer = onServer;
      CompositionContext = compositionContext;
    }

    /// <summary>
    /// The data source extension.
    /// </summary>
    /// <value>The data source extension.</value>
    [DataMember(Order = 0)]
    public String DataSourceExtension {
      get {
        return (_dataSourceExtension != null) ? _dataSourceExtension : String.Empty;
      }
      internal set {
        // Use of the extension must be determined at cache initialization since code already assumes
        // that the extension name is stripped off returned keys.
        _dataSourceExtension = value;
      }
    }

    private String _dataSourceExtension;

    [DataMember(Order = 0)]
    internal string CompositionContextName {
      get {
        return CompositionContext.Name;
      }
      set {
        CompositionContext = CompositionContext.GetByName(value);
      }
    }

    /// <summary>
    /// The composition context.
    /// </summary>
    /// <value>The composition context.</value>
    public CompositionContext CompositionContext { get; private set; }

    [OnDeserializing]
    internal void OnDeserializing(StreamingContext context) {
      IsDeserializing = true;
    }

    [OnDeserialized]
    internal void OnDeserialized(StreamingContext context) {
      IsDeserializing = false;
    }

    /// <summary>
    /// Whether this resolver instance is currently being deserialized from persistent store.
    /// </summary>
    internal Boolean IsDeserializing {
      get;
      set;
    }

    [DataMember(Order = 1)]
    internal Boolean OnServer {
      get {
        return _onServer;
      }
      set {
        if (IsDeserializing) {
          _onServer = ! EntityManager.DefaultManager.IsClient;
        } else {
          _onServer = value;
        }
      }
    }

    private Boolean _onServer;

    #region ProbedKeyResolver property
    /// <summary>
    /// Some applications need to populate the key list in a non-standard
    /// way.<br/>
    /// For example: a web application that allows users to select from a 
    /// variety of databases that each contain the same tables.
    /// </summary>
    /// @see IDataSourceKeyResolver for more information.

    #endregion

    [DataMember(Order = 2)]
    public IDataSourceKeyResolver ProbedKeyResolver {
      get {
        if (_probedKeyResolver == null && ! _keyResolverChecked) {
          _probedKeyResolver = GetDataSourceKeyResolver();
        }
        _keyResolverChecked = true;
        return _probedKeyResolver;
      }
      set {
        _keyResolverChecked = true;
        _probedKeyResolver = value;
      }
    }

    private IDataSourceKeyResolver _probedKeyResolver;
    private Boolean _keyResolverChecked;

    #region DataSourceInfoMap property

    [DataMember(Order = 10)]
    public Dictionary<String, KeyRelatedInfo> DataSourceInfoMap {
      get {
        lock (__lock) {
          if (_dataSourceInfoMap == null) {
            _dataSourceInfoMap = new Dictionary<String, KeyRelatedInfo>();
          }
        }
        return _dataSourceInfoMap;
      }
      set {
        _dataSourceInfoMap = new Dictionary<String, KeyRelatedInfo>();
        if (IsDeserializing && FensaFenConfig.DesignTimeExecution) return;
        foreach (var kv in value) {
          BuildRelatedInfo(kv.Key, kv.Value._idGenerator);
        }
      }
    }

    /// <summary>
    /// Returns an enumerable collection of all the data source key names
    /// in this <see cref="DataSourceResolver" />.
    /// </summary>
    public ICollection<String> DataSourceKeyNames {
      get {
        return DataSourceInfoMap.Keys;
      }
    }

    /// <summary>
    /// Returns an enumerable collection of all the data source keys
    /// in this <see cref="DataSourceResolver" />.
    /// </summary>
    public IEnumerable<IDataSourceKey> DataSourceKeys {
      get {
        return DataSourceInfoMap.Values.Select(i => i._key);
      }
    }

    /// <summary>
    /// Returns an enumerable collection of all the IdGenerators
    /// in this <see cref="DataSourceResolver" />.
    /// </summary>
    public IEnumerable<IIdGenerator> IdGenerators {
      get {
        return DataSourceInfoMap.Values.Select(i => i._idGenerator);
      }
    }

    #endregion

    #region Methods

    #region GetDataSourceKey overloads
    /// <summary>
    /// Gets the associated <see cref="IDataSourceKey"/> given an entity type.
    /// </summary>
    /// <param name="entityType">The entity type whose associated data source key name
    /// is to be found.</param>
    public IDataSourceKey GetDataSourceKey(Type entityType) {
      String dataSourceKeyName = EntityMetadataStore.Instance.GetEntityMetadata(entityType).DataSourceKeyName;
      return GetDataSourceKey(dataSourceKeyName);
    }

    /// <summary>
    /// Finds the <see cref="IDataSourceKey"/> given its data soruce key name.
    /// </summary>
    /// <param name="dataSourceKeyName">The name of the desired data source key.</param>
    public IDataSourceKey GetDataSourceKey(String dataSourceKeyName) {
      if (String.IsNullOrEmpty(dataSourceKeyName)) { return null; }
      var info = GetKeyRelatedInfo(dataSourceKeyName);
      return (info != null) ? info._key : null;
    }
    #endregion
    #region GetIdGenerator overloads

    /// <summary>
    /// Gets the associated <see cref="IIdGenerator"/> given an entity type.
    /// </summary>
    public IIdGenerator GetIdGenerator(Type entityType) {
      String dataSourceKeyName = EntityMetadataStore.Instance.GetEntityMetadata(entityType).DataSourceKeyName;
      return GetIdGenerator(dataSourceKeyName);
    }

    /// <summary>
    /// Gets the associated <see cref="IIdGenerator"/> given a data source key name.
    /// </summary>
    public IIdGenerator GetIdGenerator(String dataSourceKeyName) {
      var info = GetKeyRelatedInfo(dataSourceKeyName);
      return (info != null) ? info._idGenerator : new NullIdGenerator();
    }

    #endregion

    /// <summary>
    /// Gets the associated <see cref="IConcurrencyStrategy"/> given an 
    /// <see cref="IDataSourceKey"/>.
    /// </summary>
    public IConcurrencyStrategy GetConcurrencyStrategy(IDataSourceKey key) {
      var info = GetKeyRelatedInfo(key.Name);
      return (info != null) ? info._strategy : null;
    }

    /// <summary>
    /// Merges the specified resolver with this one.
    /// </summary>
    /// <param name="resolver">DataSourceResolver to merge into this one.</param>
    public void Merge(DataSourceResolver resolver) {
      if (resolver == null) return;
      // add DataSourceInfo unless already present.
      foreach (KeyRelatedInfo info in resolver.DataSourceInfoMap.Values) {
        var keyName = info._key.Name;
        var otherInfo = GetKeyRelatedInfo(keyName);
        if (otherInfo == null) {
          DataSourceInfoMap[keyName] = info;
        }
      }
    }


    #endregion

    private KeyRelatedInfo GetKeyRelatedInfo(String dataSourceKeyName) {

      if (FensaFenConfig.DesignTimeExecution) return null;

      String matchKeyName = StripToBase(dataSourceKeyName, DataSourceExtension).ToUpper();
      lock (DataSourceInfoMap) {
        KeyRelatedInfo info;
        if (DataSourceInfoMap.TryGetValue(matchKeyName, out info)) return info;
        var key = FindKey(matchKeyName, DataSourceExtension);
        if (key == null) return null;
        var idGenerator = GetIdGenerator(key);
        IConcurrencyStrategy strategy = null;
        if (OnServer) {
          strategy = GetConcurrencyValueSetter(key);
        }
        info = new KeyRelatedInfo(key, idGenerator, strategy);
        DataSourceInfoMap[matchKeyName] = info;
        return info;
      }
    }

    private IIdGenerator GetIdGenerator(IDataSourceKey key) {

      IIdGenerator idGen = null;
      IIdentityIdGenerator identityIdGen = null;
      foreach (var possible in CompositionHost.Instance.GetNewExportedInstances<IIdGenerator>(true, CompositionContext)) {
        if (possible.IsApplicable(key)) {
          if (possible is IIdentityIdGenerator) {
            // We can hae only one
            identityIdGen = identityIdGen ?? possible as IIdentityIdGenerator;
          } else {
            // We can have only one
            idGen = idGen ?? possible;
          }
        }
      }
      if (identityIdGen != null) {
        if (idGen != null) {
          identityIdGen.NextIdGenerator = idGen;
        }
        return identityIdGen;
      } else if (idGen != null) {
        return idGen;
      } else {
        return new NullIdGenerator();
      }

    }

    #region BuildRelatedInfo methods
    // Methods that probe for the next set of composition providers to provide new generators and setters.

    // This is a method used by both cache generation as well as client deserialization.
    internal KeyRelatedInfo BuildRelatedInfo(String dataSourceKeyName, IIdGenerator idGenerator) {
      String matchKeyName = StripToBase(dataSourceKeyName, DataSourceExtension).ToUpper();
      lock (DataSourceInfoMap) {
        KeyRelatedInfo info;
        if (DataSourceInfoMap.TryGetValue(matchKeyName, out info)) return info;
        var key = FindKey(matchKeyName, DataSourceExtension);
        if (key == null) return null;
        IConcurrencyStrategy strategy = null;
        if (OnServer) {
          strategy = GetConcurrencyValueSetter(key);
        }
        info = new KeyRelatedInfo(key, idGenerator, strategy);
        DataSourceInfoMap[matchKeyName] = info;
        return info;
      }
    }

    #endregion

    private IDataSourceKey FindKey(String keyName, string keyExtension) {

      IDataSourceKey key = null;
      if (ProbedKeyResolver != null) {
        try {
          key = ProbedKeyResolver.GetKey(keyName, keyExtension, OnServer);
        } catch (Exception e) {
          TraceFns.WriteLine("Error calling GetKey on " + ProbedKeyResolver.GetType() + " Exception: " + e);
          throw;
        }
      }
      if (key == null) { 
        key = __defaultResolver.GetKey(keyName, keyExtension, OnServer);
      }

      if (OnServer) {
        key = DefaultDataSourceKeyResolver.ToServerKey(key);
      }
      return key;
    }

    internal IDataSourceKeyResolver GetDataSourceKeyResolver() {
      return CompositionHost.Instance.GetNewExportedInstance<IDataSourceKeyResolver>(false, CompositionContext);
    }

    internal IConcurrencyStrategy GetConcurrencyValueSetter(IDataSourceKey key) {
      foreach (var possible in CompositionHost.Instance.GetNewExportedInstances<IConcurrencyStrategy>(false, CompositionContext)) {
        if (possible.IsApplicable(key)) {
          TraceFns.WriteLine(String.Format("Using {0} for key {1}", possible.GetType().Name, key.Name));
          return possible;
        }
      }
      return CompositionHost.Instance.GetDefaultInstance<IConcurrencyStrategy>(CompositionContext);
    }

    private String StripToBase(String extKeyName, string dsExtension) {
      if (String.IsNullOrEmpty(dsExtension)) return extKeyName;
      return StripToBase(extKeyName);
    }

    internal static string StripToBase(String extKeyName) {
      int index = extKeyName.IndexOf('_');
      return (index == -1) ? extKeyName : extKeyName.Substring(0, index);
    }

    private static IDataSourceKeyResolver __defaultResolver = CompositionHost.Instance.GetDefaultInstance<IDataSourceKeyResolver>(null);

    private static Object __lock = new Object();

    private Dictionary<String, KeyRelatedInfo> _dataSourceInfoMap;
  }

  /// <summary>
  /// Maintains bindings between a data source key <see cref="IDataSourceKey"/>
  /// and an optional <see cref="IIdGenerator"/> to generate Ids on the client 
  /// before a save is executed, and an optional <see cref="IConcurrencyStrategy"/>.
  /// This information is used by the Extensible Service Layer to control 
  /// how ids and concurrency values are to be generated.
  /// </summary>
  /// <remarks>
  /// <para>
  /// To be able to choose providers that require it, <see cref="DataSourceResolver"/>
  /// passes the <see cref="IDataSourceKey"/> to <see cref="IConcurrencyStrategy.IsApplicable(IDataSourceKey)"/>
  /// and <see cref="IIdGenerator.IsApplicable(IDataSourceKey)"/>.
  /// </para>
  /// <para>
  /// The view this class provides is read-only, changes to the <see cref="IIdGenerator"/>
  /// should be made on the original <see cref="IDataSourceKey"/>, then update <see cref="DataSourceResolver"/>.
  /// </para>
  /// </remarks>
  [DataContract]
  public class KeyRelatedInfo {

    /// <summary/>
    public KeyRelatedInfo(IDataSourceKey key, IIdGenerator idGenerator, IConcurrencyStrategy strategy) {
      _key = key;
      _idGenerator = idGenerator;
      _strategy = strategy;
    }

    /// <summary/>
    [DataMember]
    public IIdGenerator IdGenerator {
      get {
        return _idGenerator;
      }
      set {
        _idGenerator = value;
      }
    }

    internal IDataSourceKey _key;
    internal IIdGenerator _idGenerator;
    internal IConcurrencyStrategy _strategy;
  }
}
