/*
 * Maps data source key names to a cached bundle of key, ID generator and concurrency strategy for
 * one entity model. Lookups by name or entity type go through GetKeyRelatedInfo. It strips any
 * extension suffix and checks the per-instance map. Otherwise it resolves the key through
 * FindDataSourceKey, a process-wide cache backed by the probed or default key resolver, and picks
 * generators and strategies from composition exports. When the map is deserialized only the ID
 * generators survive, and keys and strategies are resolved again, which needs the extension and
 * composition context restored first.
 */
using FensaFen.Core;
using FensaFen.Core.Composition;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Responsible for determining the <see cref="IDataSourceKey"/>s that are to be used
  /// with a given <see cref="EntityModel"/>.
  /// </summary>
  /// <remarks>
  /// A <see cref="EntityModel"/> always has a single <see cref="DataSourceResolver"/>.
  /// This <see cref="DataSourceResolver"/> is typically serialized along with the <see cref="EntityModel"/>
  /// when the <see cref="EntityModel"/> is serialized. In this respect, a DataSourceResolver is first 
  /// and foremost a simple information holder. However
  /// a secondary responsibility is to 'resolve' the actual <see cref="IDataSourceKey"/> on the 
  /// server side when none is provided on the client.
  /// </remarks>
  [DataContract]
  public class DataSourceResolver {

    internal DataSourceResolver(string dataSourceExtension, CompositionContext compositionContext) {
      DataSourceExtension = dataSourceExtension;
      CompositionContext = compositionContext;
    }

    /// <summary>
    /// The extension applied to the data source key names; empty when none.
    /// </summary>
    [DataMember(Order = 0)]
    public string DataSourceExtension {
      get {
        if (_dataSourceExtension != null) return _dataSourceExtension;
        return String.Empty;
      }
      internal set { _dataSourceExtension = value; }
    }

    /// <summary>
    /// Serialized as a name so the context can be looked up again on deserialization; Order 0
    /// places it ahead of DataSourceInfoMap (Order 10), whose setter needs CompositionContext and
    /// DataSourceExtension already restored.
    /// </summary>
    [DataMember(Order = 0)]
    internal string CompositionContextName {
      get {
        return CompositionContext.Name;
      }
      set {
        CompositionContext = CompositionContext.GetByName(value);
      }
    }

    [DataMember(Order = 10)]
    public Dictionary<string, KeyRelatedInfo> DataSourceInfoMap {
      get {
        lock (_lock) {
          if (_dataSourceInfoMap == null) {
            _dataSourceInfoMap = new Dictionary<string, KeyRelatedInfo>(StringComparer.OrdinalIgnoreCase);
          }
          return _dataSourceInfoMap;
        }
      }

      internal set {
        // The DataContract serializer builds objects without running constructors or field
        // initializers, so during deserialization _lock can still be null here and must be created
        // before locking.
        if (_lock == null) _lock = new object();
        lock (_lock) {
          // Incoming entries carry only their ID generators; the rebuild resolves keys and
          // strategies again for this resolver's extension and context.
          _dataSourceInfoMap = RebuildDataSourceInfoMap(value);
        }
      }
    }

    public CompositionContext CompositionContext { get; private set; }

    public IDataSourceKeyResolver ProbedKeyResolver {
      get {
        // _keyResolverChecked stops a null probe result from causing another composition lookup on
        // every read; assigning the property directly also counts as checked.
        if (_probedKeyResolver == null && !_keyResolverChecked) {
          _probedKeyResolver = GetDataSourceKeyResolver();
        }
        _keyResolverChecked = true;
        return _probedKeyResolver;
      }
      internal set {
        _keyResolverChecked = true;
        _probedKeyResolver = value;
      }
    }

    /// <summary>
    /// Holds only names already resolved into the map; names never looked up are absent.
    /// </summary>
    public ICollection<String> DataSourceKeyNames {
      get {
        return DataSourceInfoMap.Keys;
      }
    }

    public IEnumerable<IDataSourceKey> DataSourceKeys {
      get {
        return DataSourceInfoMap.Values.Select(i => i._key);
      }
    }

    public IEnumerable<IIdGenerator> IdGenerators {
      get {
        return DataSourceInfoMap.Values.Select(i => i._idGenerator);
      }
    }

    public IDataSourceKey GetDataSourceKey(Type entityType) {
      // The entity's metadata names its data source; an empty name makes the overload below return
      // null.
      var dsName = EntityMetadataStore.Instance.GetEntityMetadata(entityType).DataSourceKeyName;
      return GetDataSourceKey(dsName);
    }

    public IDataSourceKey GetDataSourceKey(String dataSourceKeyName) {
      if (string.IsNullOrEmpty(dataSourceKeyName)) return null;
      var info = GetKeyRelatedInfo(dataSourceKeyName);
      if (info != null) return info._key;

      return null;
    }

    public IIdGenerator GetIdGenerator(Type entityType) {
      var dsName = EntityMetadataStore.Instance.GetEntityMetadata(entityType).DataSourceKeyName;
      return GetIdGenerator(dsName);
    }


    public IIdGenerator GetIdGenerator(string dataSourceKeyName) {
      // Unlike GetDataSourceKey, empty or unresolvable names give a NullIdGenerator instead of
      // null, so callers get a generator object in every case.
      if (string.IsNullOrEmpty(dataSourceKeyName)) return new NullIdGenerator();
      var info = GetKeyRelatedInfo(dataSourceKeyName);
      if (info != null) return info._idGenerator;

      return new NullIdGenerator();
    }

    public IConcurrencyStrategy GetConcurrencyStrategy(IDataSourceKey key) {
      // key must not be null. Entries built by GetKeyRelatedInfo on the client hold a null
      // strategy, so a resolved key can still return null here.
      var info = GetKeyRelatedInfo(key.Name);
      if (info != null) return info._strategy;

      return null;
    }

    public void Merge(DataSourceResolver resolver) {
      if (resolver == null) return;
      lock (_lock) {
        foreach (var newInfo in resolver.DataSourceInfoMap.Values) {
          var keyName = newInfo._key.Name;
          // GetKeyRelatedInfo resolves and stores a local entry whenever it can, so the incoming
          // entry is kept only when this resolver finds nothing for that name; existing entries
          // are never replaced.
          var info = GetKeyRelatedInfo(keyName);
          if (info == null) {
            DataSourceInfoMap[keyName] = newInfo;
          }
        }
      }
    }

    [OnDeserializing]
    internal void OnDeserializing(StreamingContext context) {
      // Read by RebuildDataSourceInfoMap, which skips resolution at design time while this flag is
      // set.
      IsDeserializing = true;
    }

    [OnDeserialized]
    internal void OnDeserialized(StreamingContext context) {
      IsDeserializing = false;
    }

    internal bool IsDeserializing { get; set; }

    internal bool OnServer {
      get { return FensaFenApplication.IsExecutingOnServer; }
    }

    private KeyRelatedInfo GetKeyRelatedInfo(string dataSourceKeyName) {
      if (string.IsNullOrEmpty(dataSourceKeyName)) return null;
      // The suffix after the first underscore is dropped only when DataSourceExtension is
      // non-empty: with extension "Dev", "Sales_Dev" becomes "Sales"; with no extension the name
      // is used unchanged.
      var keyName = StripToBase(dataSourceKeyName, DataSourceExtension);
      
      lock (_lock) {
        KeyRelatedInfo info;
        // The lock is held through resolution, so concurrent callers on one instance build at most
        // one entry per stripped name.
        if (DataSourceInfoMap.TryGetValue(keyName, out info)) {
          return info;
        }

        var dataSourceKey = FindDataSourceKey(keyName, DataSourceExtension);
        if (dataSourceKey == null) return null;

        var idGenerator = GetIdGenerator(dataSourceKey);
        IConcurrencyStrategy concurrencyStrategy = null;

        // Concurrency strategies are chosen only on the server; client entries keep null.
        if (OnServer) {
          concurrencyStrategy = GetConcurrencyValueSetter(dataSourceKey);
        }
        info = new KeyRelatedInfo( dataSourceKey, idGenerator, concurrencyStrategy);
        DataSourceInfoMap[keyName] = info;
        return info;
      }
    }

    // Locking must be done by the callers.
    private IIdGenerator GetIdGenerator(IDataSourceKey key) {
      IIdGenerator idGenerator=null;
      IIdentityIdGenerator identityGenerator=null;
      // Every applicable export is examined; the first identity generator and the first other
      // generator found are kept.
      foreach (var linkedGenerator in CompositionHost.Instance.GetNewExportedInstances<IIdGenerator>(true, CompositionContext)) {
        if (linkedGenerator.IsApplicable(key)) {
          if(linkedGenerator is IIdentityIdGenerator) {
            identityGenerator = identityGenerator ?? linkedGenerator as IIdentityIdGenerator;
          } else {
            idGenerator = idGenerator ?? linkedGenerator;
          }
        }
      }
      // An identity generator is preferred and, when both kinds exist, the other one is chained as
      // its NextIdGenerator; with neither, a NullIdGenerator is returned.
      if (identityGenerator != null) {
        if (idGenerator != null) identityGenerator.NextIdGenerator = idGenerator;
        return identityGenerator;
      }
      if (idGenerator != null) return idGenerator;
      return new NullIdGenerator();
    }

    // Locking must be done by the callers.
    internal Dictionary<string, KeyRelatedInfo> RebuildDataSourceInfoMap(Dictionary<string, KeyRelatedInfo> oldMap) {
      
      var dsMap = new Dictionary<string, KeyRelatedInfo>(StringComparer.OrdinalIgnoreCase);
      
      // At design time a map being deserialized comes back empty instead of resolving keys.
      if (IsDeserializing && FensaFenConfig.DesignTimeExecution) return dsMap;

      foreach (var kvP in oldMap) {
        var keyName = kvP.Key;
        var oldInfo = kvP.Value;

        // Only the ID generator carries over, since it is the sole serialized member of
        // KeyRelatedInfo. Unlike GetKeyRelatedInfo, a strategy is fetched here whether or not
        // running on the server.
        var idGenerator = oldInfo._idGenerator;
        var dsKey = FindDataSourceKey(keyName, DataSourceExtension);
        var csValSetter = GetConcurrencyValueSetter(dsKey);

        var newInfo = new KeyRelatedInfo( dsKey, idGenerator, csValSetter);
        dsMap.Add(keyName, newInfo);
      }
      return dsMap;
    }

    private IDataSourceKey FindDataSourceKey(string keyName, string keyExtension) {
      IDataSourceKey dataSourceKey = null;
      // The static cache is shared by every resolver instance, so its key folds in extension,
      // server side and context name.
      var fullKeyName = CreateKeyWithExtension(keyName, keyExtension);
      lock (DataSourceKeyMap) {
        if (DataSourceKeyMap.TryGetValue(fullKeyName, out dataSourceKey)) return dataSourceKey;
      }
      // Lookup order is cached entry, then the probed resolver, then the default resolver when the
      // probe gives nothing; resolution itself runs outside the lock on the shared map.
      if (ProbedKeyResolver != null) {
        try {
          dataSourceKey = ProbedKeyResolver.GetKey(keyName, keyExtension, OnServer);
        }
        catch (Exception e) {
          // Failures from the probed resolver are traced and then rethrown unchanged.
          TraceFns.WriteLine("Error calling GetKey on " + ProbedKeyResolver.GetType() + " Exception: " + e);
          throw;
        }
      }
      if (dataSourceKey==null) {
        dataSourceKey = __defaultResolver.GetKey(keyName, keyExtension, OnServer);
      }
      // The converted key is what gets cached, so later hits skip both resolvers and the server
      // conversion.
      dataSourceKey = EnsureCorrectKey(dataSourceKey);
      lock (DataSourceKeyMap) {
        DataSourceKeyMap[fullKeyName] = dataSourceKey;
      }
      return dataSourceKey;
    }

    private IDataSourceKey EnsureCorrectKey(IDataSourceKey key) {
      // On the server with a non-fake context keys are converted to their server form; client keys
      // and fake contexts pass through.
      if (OnServer && !CompositionContext.IsFake) {
        key = FensaFen.EntityModel.DefaultDataSourceKeyResolver.ToServerKey(key);
      }
      return key;
    }

    internal IDataSourceKeyResolver GetDataSourceKeyResolver() {
      return CompositionHost.Instance.GetNewExportedInstance<IDataSourceKeyResolver>(false, CompositionContext);
    }

    internal IConcurrencyStrategy GetConcurrencyValueSetter(IDataSourceKey key) {
      // The first applicable strategy in export order wins; with none applicable, the context's
      // default instance is used.
      foreach (var linkedStrategy in CompositionHost.Instance.GetNewExportedInstances<IConcurrencyStrategy>(false, CompositionContext)) {
        if (linkedStrategy.IsApplicable(key)) {
          TraceFns.WriteLine(String.Format("Using {0} for key {1}", linkedStrategy.GetType().Name, key.Name));
          return linkedStrategy;
        }
      }
      return CompositionHost.Instance.GetDefaultInstance<IConcurrencyStrategy>(CompositionContext);
    }

    private string CreateKeyWithExtension(string keyName, string keyExtension) {
      // Example: name "Sales", extension "Dev", on the server, context "Main" gives
      // "Sales:Dev:Y:Main"; a null context gives an empty last segment.
      return String.Format("{0}:{1}:{2}:{3}", keyName, keyExtension, OnServer? "Y": "N", CompositionContext != null ? CompositionContext.Name : string.Empty);
    }

    private string StripToBase(string extKeyName, string dsExtension) {
      // common case where resolver has no extension - shortcut out
      if (string.IsNullOrEmpty(dsExtension)) return extKeyName;
      return StripToBase(extKeyName);
    }

    internal static string StripToBase(string extKeyName) {
      // Cuts at the first underscore, so "A_B_C" becomes "A", and a name without one is returned
      // whole.
      var ndx = extKeyName.IndexOf('_');
      if (ndx == -1) return extKeyName;
      return extKeyName.Substring(0, ndx);
    }

    private string _dataSourceExtension;
    private IDataSourceKeyResolver _probedKeyResolver;
    private bool _keyResolverChecked;
    private Dictionary<string, KeyRelatedInfo> _dataSourceInfoMap;
    private object _lock = new object();

    private static Dictionary<string, IDataSourceKey> DataSourceKeyMap {
      get {
        return __dataSourceKeyMap.Value;
      }
    }

    /// <summary>
    /// Created once per process with a null composition context and used by every instance as the
    /// fallback resolver.
    /// </summary>
    private static IDataSourceKeyResolver __defaultResolver = CompositionHost.Instance.GetDefaultInstance<IDataSourceKeyResolver>(null);
    /// <summary>
    /// Lazy defers creating the shared key cache until first use; FindDataSourceKey guards the
    /// dictionary by locking on it.
    /// </summary>
    private static Lazy<Dictionary<string, IDataSourceKey>> __dataSourceKeyMap = new Lazy<Dictionary<string, IDataSourceKey>>(()=> new Dictionary<string, IDataSourceKey>());

  }

  /// <summary>
  /// A container used to hold the information relative to a particular <see cref="IDataSourceKey"/> related to the current
  /// <see cref="DataSourceResolver"/>. 
  /// </summary>
  [DataContract]
  public class KeyRelatedInfo {

    /// <summary>
    /// strategy is null for entries built on the client by GetKeyRelatedInfo.
    /// </summary>
    public KeyRelatedInfo(IDataSourceKey key, IIdGenerator idGenerator, IConcurrencyStrategy strategy) {
      _key = key;
      _idGenerator = idGenerator;
      _strategy = strategy;
    }

    // needed for incremental_N pattern.
    [DataMember]
    public IIdGenerator IdGenerator {
      get { return _idGenerator; }
      set { _idGenerator = value; }
    }

    // Cannot serialize these on the client because nothing implements ISerializable
    // If these are serialized then we will need to have a way to map them on the client
    // side to an actual client side implementation.

    internal IDataSourceKey _key;
    internal IIdGenerator _idGenerator;
    internal IConcurrencyStrategy _strategy;
  }

}
