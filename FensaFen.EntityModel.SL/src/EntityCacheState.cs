using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Represents the save/restore unit for an <see cref="EntityManager" /> entity cache, including associated metadata. 
  /// </summary>
  /// <remarks>
  /// The static <see cref="EntityCacheState.Restore(Stream, bool, bool)" /> method can be used to deserialize this class
  /// from a local stream.
  /// </remarks>
  [DataContract]
  public class EntityCacheState {

    internal EntityCacheState(EntityManager entityManager) {
      Initialize(entityManager);
      // Initialize has already copied the manager's resolver and defaults, so a null manager is
      // only rejected after that step; this constructor always needs a manager.
      if (_entityManager == null) {
        throw new ArgumentNullException("entityManager");
      }
      // Captures every locally held wrapper across all entity groups, so the snapshot covers the
      // whole cache rather than a chosen subset.
      _entityWrappers =
        entityManager.EntityCache.EntityGroups
        .SelectMany(eg => eg.LocalWrappers)
        .ToList();

      // Collects temp ids from every id generator on the resolver; Merge later uses them to
      // renumber keys so they don't clash with the target manager.
      _tempIds = new UniqueIdCollection(
        DataSourceResolver.IdGenerators.SelectMany(
          idg => idg.TempIds
        )
      );
    }

    /// <summary>
    /// The manager may be null here; then no temp ids are gathered, TempIds stays null and
    /// GetTempIdFixupMap returns an empty map.
    /// </summary>
    internal EntityCacheState(EntityManager entityManager, IEnumerable entities) {
      Initialize(entityManager);
      _entityWrappers = EntityAspect.WrapAll(entities).ToList();
      if (entityManager != null) {
        _tempIds = new UniqueIdCollection(
          IdFixupHelper.ValidateTempIds(entityManager, EntityWrappers)
          );
      }
    }

    private void Initialize(EntityManager entityManager) {
      _entityManager = entityManager;
      if (_entityManager != null) {
        _dataSourceResolver = entityManager.DataSourceResolver;
        _defaultSaveOptions = entityManager.DefaultSaveOptions;
        _defaultQueryStrategy = entityManager.DefaultQueryStrategy;
      }
    }

    /// <summary>
    /// Serialize this EntityCacheState to a local file. Useful for testing and debugging, but note 
    /// that it can produce MASSIVE files that are difficult to view or manage.
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="useBinaryFormat">If true, a very efficient binary format is used. If false, 
    /// a slightly less efficient xml format is used. </param>
    /// <remarks>
    /// This method works whether in Silverlight or .NET. The client serialization format can be
    /// read as a stream by the server, but not vice versa.
    /// </remarks>
    public void Save(String fileName, bool useBinaryFormat = true) {
      SerializationFns.Save(this, fileName, GetKnownTypes(_dataSourceResolver),useBinaryFormat);
    }

    /// <summary>
    /// Deserializes an instance of EntityCacheState from a local file. 
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="useBinaryFormat">If true, a very efficient binary format is used. If false, 
    /// a slightly less efficient xml format is used. </param>
    /// <returns></returns>
    /// <remarks>
    /// This method works whether in Silverlight or .NET. The client serialization format can be
    /// read as a stream by the server, but not vice versa.
    /// </remarks>
    public static EntityCacheState Restore(String fileName, bool useBinaryFormat = true) {
      // Restoring has no manager to take a resolver from, so a probed dummy resolver supplies the
      // known types the serializer needs.
      return (EntityCacheState)SerializationFns.Restore(typeof(EntityCacheState), fileName, GetDefaultKnownTypes(), useBinaryFormat);
    }

    /// <summary>
    /// Serialize this EntityCacheState to a local stream. This can be the basis of several save/restore
    /// strategies, such as storing to HTML 5 local storage, isolated storage, etc.
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="closeOnExit">If true (the default) the stream will be automatically closed after serialization completes.</param>
    /// <param name="useBinaryFormat">If true, a very efficient binary format is used. If false, 
    /// a slightly less efficient xml format is used. </param>
    /// <remarks>
    /// This method is primarily designed to be run on the Silverlight client. If run on the client, the client serialization mode
    /// is employed. The client serialization format can be read as a stream by the server, but not vice versa.
    /// </remarks>
    public void Save(Stream stream, bool closeOnExit = true, bool useBinaryFormat = true) {
      SerializationFns.Save(this, stream, closeOnExit, GetKnownTypes(_dataSourceResolver), useBinaryFormat);
    }

    /// <summary>
    /// Deserializes an instance of EntityCacheState from a local stream. This can be the basis of several save/restore
    /// strategies, such as storing to HTML 5 local storage, isolated storage, etc.
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="closeOnExit">If true (the default) the stream will be automatically closed after serialization completes.</param>
    /// <param name="useBinaryFormat">If true, a very efficient binary format is used. If false, 
    /// a slightly less efficient xml format is used. </param>
    /// <returns></returns>
    /// <remarks>
    /// This method is primarily designed to be run on the Silverlight client. If run on the client, the client serialization mode
    /// is employed. The client serialization format can be read as a stream by the server, but not vice versa.
    /// </remarks>
    public static EntityCacheState Restore(Stream stream, bool closeOnExit = true, bool useBinaryFormat = true) {
      return (EntityCacheState)SerializationFns.Restore(typeof(EntityCacheState), stream, closeOnExit, GetDefaultKnownTypes(), useBinaryFormat);
    }

    private static IList<Type> GetDefaultKnownTypes() {
      // instantiate a dummy resolver and probe all keynames within our metadata; causing all potentialy used IdGenerators to be instantiated.
      var dummyResolver = new DataSourceResolver("", CompositionContext.Default);
      // Asking for each distinct data source key name instantiates the id generators those keys
      // use, so their types can be listed as known types.
      EntityMetadataStore.Instance.GetEntityTypes().Select(
          e => EntityMetadataStore.Instance.GetEntityMetadata(e).DataSourceKeyName
          ).Distinct().ForEach(k => dummyResolver.GetDataSourceKey(k));
      return GetKnownTypes(dummyResolver);
    }

    private static IList<Type> GetKnownTypes(DataSourceResolver resolver) {
      // GetKnownTypes is used to get all of the "user-defined" types. We walk through any objects on the resolver (with one exception) 
      // that COULD be user defined classes and add them. The exception is ProbedKeyResolver because we know that if there is a ProbedKeyResolver
      // then ALL of the key resolvers will be of type ProbedKeyResolver
      var knownTypes = new List<Type>();
      if (resolver != null) {
        // Id generators are user-definable, so their concrete runtime types have to be declared to
        // the DataContract serializer.
        knownTypes.AddRange(resolver.IdGenerators.Select(g => g.GetType()));
        // A chained NextIdGenerator is serialized with its owner, so its type must be declared as
        // well.
        knownTypes.AddRange(resolver.IdGenerators.OfType<IIdentityIdGenerator>().Where(g => g.NextIdGenerator != null).Select(g => g.NextIdGenerator.GetType()));
        if (resolver.ProbedKeyResolver != null) knownTypes.Add(resolver.ProbedKeyResolver.GetType());
      }
      // AdoPlus queries are known types, but we don't know if they are present yet. They are JIT'd when traffic goes through to the server.
      // The fact that they're known types is workaround to the WCF communication issue around empty objects/collections
      knownTypes.AddRange(KnownTypeHelper.GetServiceKnownTypes(null));
      return knownTypes;

    }

    /// <summary>
    /// Provides a way to add or incrementally synchronize the save state of this instance with any changes
    /// made on the server and saved to a different EntityCacheState.
    /// </summary>
    /// <param name="entityManager">EntityManager whose cache will be merged with this cache.</param>
    /// <param name="strategy">Strategy employed</param>
    /// <remarks>
    /// Not yet fully tested.
    /// Intended uses for this feature is. 
    /// 1) The client makes changes on the server and saves them but fails for some reason to merge the changes
    /// made on the server back into the client-side cache. The state that was restored on the server containing changes
    /// made on the server can be merged back into the clien-side cache without refreshing everything else.
    /// 2) The client saves its current state, makes changes locally, and then restores its pre-saved state in which
    /// it then merges the later changes that were not present when the EntityCacheState was saved.
    /// </remarks>
    public List<Tuple<EntityKey, EntityAspect>> Merge(EntityManager entityManager, RestoreStrategy strategy) {
      IEnumerable<IGrouping<Type, EntityAspect>> groupsToMerge;
      if (_entityManager != null) {
        // in this branch both EntityManagers are local to this app domain.
        var clone = DeepClone();
        groupsToMerge = clone.EntityWrappersGroupedByType;
      } else {
        groupsToMerge = this.EntityWrappersGroupedByType;

      }
      // The keys are taken before the temp id fixup, so each can be paired with its merged entity.
      var sourceKeys = groupsToMerge.SelectMany(g => g).Select(w => Tuple.Create(w, w.EntityKey)).ToList();
      // Temp ids are renumbered before the merge so that imported temp keys can't collide with
      // temp keys the target manager has already issued.
      FixupTempIds(entityManager, groupsToMerge);
      // IsLoadingEntity stays true only for the merge itself; the using block sets it back
      // afterwards, even if the merge throws.
      using (new BooleanUsingBlock(b => entityManager.IsLoadingEntity = b)) {
        EntityMerger.Merge(entityManager, groupsToMerge, strategy.MergeStrategy, MergeType.MergeFromImport);
      }

      // merge the DataSourceResolver
      entityManager.DataSourceResolver.Merge(this.DataSourceResolver);

      // The saved defaults overwrite the manager's only when the strategy asks for it and a value
      // was actually saved.
      if (strategy.RestoreSaveOptions && ((DefaultSaveOptions) != null)) {
        entityManager.DefaultSaveOptions = DefaultSaveOptions;
      }
      if (strategy.RestoreQueryStrategy && ((DefaultQueryStrategy) != null)) {
        entityManager.DefaultQueryStrategy = DefaultQueryStrategy;
      }
      return sourceKeys.Select(t => Tuple.Create(t.Item2, entityManager.FindEntityWrapper(t.Item1.EntityKey, true))).ToList();
    }

    internal EntityCacheState DeepClone() {
      // uses the serializer to do a deep clone
      EntityCacheState clone = null;
      try {
        // The thread-local context is set to Serializing or Deserializing for each half of the
        // round trip, and the finally block clears it so no later serializer on this thread sees
        // it.
        SerializationContext.ThreadLocalValue = SerializationContext.Serializing;
        var ms = new MemoryStream();
        // The stream is left open here so it can be rewound and read back; Restore is then told to
        // close it.
        SerializationFns.Save(this, ms, false);
        ms.Position = 0;
        SerializationContext.ThreadLocalValue = SerializationContext.Deserializing;
        clone = (EntityCacheState)SerializationFns.Restore(this.GetType(), ms, true);
        return clone;

      } finally {
        SerializationContext.ThreadLocalValue = null;
      }

    }

    private void FixupTempIds(EntityManager manager, IEnumerable<IGrouping<Type, EntityAspect>> entityWrappersGroupedByType) {
      UniqueIdMap idMap = null;
      idMap = GetTempIdFixupMap(manager);
      // An empty map means there is nothing to renumber, and _fixedEntityKeys stays unset.
      if (idMap.Count == 0) return;
      // Each property that holds a temp id is processed once, however many temp ids it has.
      var propertiesWithTempIds = _tempIds.Select(uid => uid.Property).Distinct();
      // remembers all of the Ids that have been used as keys ... which need to be updated first
      _fixedEntityKeys = new List<UniqueId>();
      // only relevant for entities using identity keys and tempIds assigned using increasingly negative numbers.
      long nextTempId = GetNewTempId(idMap);
      foreach (var pt in propertiesWithTempIds) {
        var idGen = DataSourceResolver.GetIdGenerator(pt.EntityType);
        // Foreign key properties that point at the temp id property are fixed up together with the
        // property itself, so relations still resolve after renumbering.
        var ents = new List<DataEntityProperty>(EntityRelation.GetRelatedProperties(pt));
        ents.Add(pt);
        foreach (DataEntityProperty ap in ents) {
          // Subtypes are included because wrappers are grouped by their exact runtime type.
          var types = EntityMetadataStore.Instance.GetSelfAndSubtypes(ap.EntityType);
          var groups = entityWrappersGroupedByType.Where(g => types.Contains(g.Key));
          if (groups.Any()) {
            // Only added or modified entities can carry temp ids that still need rewriting.
            var entities = groups.SelectMany(g => g.Where(e => e.EntityState.IsAddedOrModified()));
            foreach (var anEntity in entities) {
              var val = anEntity.GetValueRaw(ap);
              if (val != null) {
                var uniqueId = new UniqueId(pt, val);
                if (idGen.IsTempId(uniqueId) && idMap.ContainsKey(uniqueId) && !object.Equals(idMap[uniqueId], val)) {
                  // Key properties go through DoEntityKeyFixup because a changed key may clash
                  // with another entity's key; other properties are simply overwritten.
                  if (ap.IsPartOfKey) {
                    DoEntityKeyFixup(anEntity, idMap, uniqueId, ap, nextTempId);
                  } else {
                    ((IStructuralObject)anEntity).SetValueRaw(ap, idMap[uniqueId]);
                  }
                }
              }
            }
          }
        }
      }
    }

    private long GetNewTempId(UniqueIdMap idMap) {
      long newTempId;
      // Uses the last value added to the map, for example -5 gives a next temp id of -6.
      if (Int64.TryParse(idMap.Values.LastOrDefault().ToString(), out newTempId)) {
        return newTempId - 1;
      } else {
        return 0;
      }

    }

    private void DoEntityKeyFixup(EntityAspect anEntity, IDictionary idMap, UniqueId uniqueId, DataEntityProperty relatedProperty, long tempId) {
      // if found then recurse
      if (uniqueId.Property == relatedProperty) {
        // Ensures we fix the related entity only once if it's valid, or stop if it's a cyclic situation
        if (_fixedEntityKeys.Contains(uniqueId)) return;
        _fixedEntityKeys.Add(uniqueId);
      }
      // the key
      var key = uniqueId.Property;
      // the new value
      var val = idMap[uniqueId];
      // This is a reference comparison, so a boxed value equal to the old one is not caught here.
      if (val == null || val == uniqueId.Value) return;

      var idx = anEntity.EntityGroup.KeyProperties.IndexOf(relatedProperty);
      var vals = anEntity.EntityKey.Values.ToArray();
      vals[idx] = val;
      var testKey = new EntityKey(anEntity.Entity.GetType(), vals);
      // Probes whether another entity already holds the new key value before it is assigned.
      var existingEntity = anEntity.EntityGroup.FindEntityWrapper(testKey, false);

      if (existingEntity == null) {
        anEntity.SetValueWithChangeNotification(relatedProperty, val);
      } else {
        // Moving a clashing entity aside needs a numeric temporary value, and 0 here means
        // GetNewTempId found no integer to count down from.
        if (tempId == 0) throw new FensaFenException("Unable to perform duplicate key resolution on non-integer keys");
        // The counter is converted to the key's own type, such as Int32, so the assignment matches
        // the property type.
        object negativeVal = Convert.ChangeType(tempId, relatedProperty.DataType, CultureInfo.InvariantCulture);
        // move existing entity to temporary value
        existingEntity.SetValueWithChangeNotification(relatedProperty, negativeVal);
        anEntity.SetValueWithChangeNotification(relatedProperty, val);
        // recurse to see if the temp value is also in the tempMapping
        var uid = new UniqueId(key, val);
        // The displaced entity may itself need a new id; the counter is decremented so every
        // displacement gets a different temporary value.
        DoEntityKeyFixup(existingEntity, idMap, uid, relatedProperty, --tempId);
      }
    }

    private UniqueIdMap GetTempIdFixupMap(EntityManager manager) {      
      UniqueIdMap tempIdFixupMap = new UniqueIdMap();
      if (TempIds == null || TempIds.Count == 0) return tempIdFixupMap;
      var fixupTypes = _tempIds.GroupBy(ti => ti.Property.EntityType);
      foreach (var tiType in fixupTypes) {
        var type = tiType.Key;
        var idGen = manager.DataSourceResolver.GetIdGenerator(type);
        foreach (var uniqueId in tiType) {
          // Each saved temp id gets a fresh temp id from the target manager's generator, and that
          // new id is registered with the manager so it isn't handed out again.
          var newId = idGen.GetNextTempId(uniqueId.Property);
          tempIdFixupMap.Add(uniqueId, newId);
          manager.AddToTempIds(new UniqueId(uniqueId.Property, newId));
        }
      }

      return tempIdFixupMap;
    }

    private IList<EntityAspect> EntityWrappers {
      get { return _entityWrappers; }
      // The grouping is cached, so any new wrapper list has to discard it.
      set { _entityWrappers = value; _entityWrappersGroupedByType = null; }
    }

    private IEnumerable<IGrouping<Type, EntityAspect>> EntityWrappersGroupedByType {
      get {
        if (_entityWrappersGroupedByType == null) {
          _entityWrappersGroupedByType = EntityWrappers.GroupBy(ew => ew.Entity.GetType()).ToList();
        }
        return _entityWrappersGroupedByType;
      }
    }

    [DataMember]
    internal List<object> EntitiesToSerialize {
      get {
      // Need to keep this property distinct from DataContractSerializer, since this collection contains any POCO entities
      // and POCO entities are NOT serializable by DataContractSerializer.
        return EntityWrappers.Select(w => (w is PocoEntityAspect) ? (Object) w : w.Entity).ToList();
      }
      // Used on deserialization; this setter resets the cached grouping.
      set { EntityWrappers = EntityAspect.WrapAll(value).ToList(); }
    }

    [DataMember]
    internal SaveOptions DefaultSaveOptions {
      get { return _defaultSaveOptions; }
      set { _defaultSaveOptions = value; }
    }

    [DataMember]
    internal QueryStrategy DefaultQueryStrategy {
      get { return _defaultQueryStrategy; }
      set { _defaultQueryStrategy = value; }
    }

    [DataMember]
    internal DataSourceResolver DataSourceResolver {
      get { return _dataSourceResolver; }
      set { _dataSourceResolver = value; }
    }

    [DataMember]
    internal UniqueIdCollection TempIds {
      get { return _tempIds; }
      set { _tempIds = value; }
    }

    #region Static unsafe serialization machinery

    [OnSerializing]
    internal void OnSerializing(StreamingContext context) {
      // While serializing, the serializer should only emit entities that belong to this snapshot;
      // the predicate limits it to members of this set.
      _entitiesSet = new HashSet<object>(EntityWrappers.Select(w => w.Entity));
      SerializationContext.SetSerializationPredicate(o => _entitiesSet.Contains(o.Object));
    }

    [OnSerialized]
    internal void OnSerialized(StreamingContext context) {
      _entitiesSet = null;
      // Prevents POCO entities within this state from inadvertently being serialized again by another 
      // DataContractSerializer instance.
      SerializationContext.ThreadLocalValue = null;
    }

    #endregion

    #region Private fields

    private EntityManager _entityManager;
    private IList<EntityAspect> _entityWrappers;
    private IEnumerable<IGrouping<Type, EntityAspect>> _entityWrappersGroupedByType;

    private DataSourceResolver _dataSourceResolver;
    private UniqueIdCollection _tempIds;
    private SaveOptions _defaultSaveOptions;
    private QueryStrategy _defaultQueryStrategy;
    List<UniqueId> _fixedEntityKeys;
    HashSet<object> _entitiesSet;

    #endregion
  }
}
