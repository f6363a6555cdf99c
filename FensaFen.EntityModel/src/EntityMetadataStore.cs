/*
 * Keeps a process-wide cache of entity metadata, entity relations and related-property pairs,
 * filled lazily the first time a type or assembly is asked for. GetEntityMetadata first looks in
 * the type map, then loads serialized model metadata embedded in the type's assembly, and only
 * then builds metadata from the type itself. Relations come either from that embedded metadata or
 * from static fields of IEntityRelations classes found by reflection, and each one is filed under
 * every subtype of both of its roles. Navigation properties whose relation is not known yet are
 * parked by relation name until UpdateRelation resolves them. Most state is guarded by one lock,
 * which nested calls re-enter on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
using System.Reflection;
using FensaFen.Core.Composition;
using System.IO;
using System.ServiceModel;
using System.Collections.ObjectModel;

namespace FensaFen.EntityModel {
  public partial class EntityMetadataStore {

    /// <summary>
    /// Replaced as a whole by Reset; code that kept the old instance keeps using its old state.
    /// </summary>
    static EntityMetadataStore __instance;
    /// <summary>
    /// Built on first use from KnownTypeHelper; at run time IsEntityType answers only from this
    /// set.
    /// </summary>
    LazyRecomposable<HashSet<Type>> _entityAndComplexTypes;
    public static EntityMetadataStore Instance { get { return __instance; } }

    object _lock = new object();
    Dictionary<Type, EntityMetadata> _typeMap = new Dictionary<Type, EntityMetadata>();
    /// <summary>
    /// Caches GetSelfAndSubtypes results. It has its own lock, not _lock.
    /// </summary>
    Dictionary<Type, Type[]> _selfAndSubclassTypeMap = new Dictionary<Type, Type[]>();

    /// <summary>
    /// One EntityReferenceBase per relation link, guarded by locking the dictionary itself.
    /// </summary>
    Dictionary<EntityRelationLink, EntityReferenceBase> _prototypeMap = new Dictionary<EntityRelationLink, EntityReferenceBase>();

    /// <summary>
    /// Keyed by relation name, holding navigation properties that are waiting for that relation to
    /// be registered.
    /// </summary>
    Dictionary<string, List<NavigationEntityProperty>> _unresolvedNavPropertiesMap = new Dictionary<string, List<NavigationEntityProperty>>();
    /// <summary>
    /// Each relation is listed under every subtype of both roles, so the same relation appears
    /// under several keys.
    /// </summary>
    Dictionary<Type, List<EntityRelation>> _relationMap = new Dictionary<Type, List<EntityRelation>>();
    /// <summary>
    /// Maps each key property of a relation to the properties on the other role that pair with it.
    /// </summary>
    Dictionary<DataEntityProperty, List<DataEntityProperty>> _relatedPropertyMap = new Dictionary<DataEntityProperty, List<DataEntityProperty>>();

    /// <summary>
    /// Assemblies whose IEntityRelations classes have been scanned, as opposed to
    /// _codeFirstAssemblies, whose embedded resources have been read.
    /// </summary>
    HashSet<Assembly> _reflectedAssemblies = new HashSet<Assembly>();
    HashSet<Assembly> _codeFirstAssemblies = new HashSet<Assembly>();
    IEnumerable<EntityRelation> _emptyRelations = new List<EntityRelation>().AsReadOnly();
    ReadOnlyCollection<DataEntityProperty> _emptyEntityProperties = new List<DataEntityProperty>().AsReadOnly();

    private EntityMetadataStore() {
      _entityAndComplexTypes = new LazyRecomposable<HashSet<Type>>(() => {
        return KnownTypeHelper.GetEntityAndComplexTypes().ToHashSet();
      });
      // At design time the known-type set is not used; a type counts if EntityMetadata accepts it
      // or if it implements IComplexObject.
      if (FensaFenConfig.DesignTimeExecution) {
        _isEntityType = t => EntityMetadata.IsEntityType(t) || typeof(IComplexObject).IsAssignableFrom(t);
      } else {
        _isEntityType = t => _entityAndComplexTypes.Value.Contains(t);
      }
    }
    public static void Reset() {
      // Locks the instance being replaced, which is not _lock, so this does not wait for calls
      // running under _lock.
      lock (Instance) {
        __instance = new EntityMetadataStore();
      }
    }
    static EntityMetadataStore() { __instance = new EntityMetadataStore(); }

    public void MergeEntityModelMetadata(EntityModelMetadata modelMetadata) {

      lock (_lock) {
        // All metadata goes into the map before any navigation property is handled.
        modelMetadata.EntityMetadataCollection.ForEach(entityMetadata => {
          _typeMap[entityMetadata.EntityType] = entityMetadata;
        });
        // These run before the relations below are added, so a property whose relation is new here
        // gets parked and is then resolved by UpdateRelation in the third pass.
        modelMetadata.EntityMetadataCollection.ForEach(entityMetadata => {
          entityMetadata.NavigationProperties.ForEach(np => {
            UpdateNavigationProperty(np);
          });
        });

        modelMetadata.EntityRelationCollection.ForEach(entityRelation => {
          UpdateRelation(entityRelation);
        });
      }
    }


    public bool LoadMetadataFromEmbeddedResources(Assembly assembly) {
      lock (_lock) {
        // An assembly is marked before its resources are read, so a second call returns false at
        // once, even while the first is still running on the same thread.
        if (_codeFirstAssemblies.Contains(assembly))
          return false;
        _codeFirstAssemblies.Add(assembly);
        var manifestNames = assembly.GetManifestResourceNames();
        // Only manifest resources ending in ".ibmmx" are treated as serialized
        // EntityModelMetadata.
        var potentialNames = manifestNames.Where(nm => nm.EndsWith(".ibmmx"));
        potentialNames.ForEach(nm => {
          var stream = assembly.GetManifestResourceStream(nm);
          var modelMetadata = SerializationFns.Restore(typeof(EntityModelMetadata), stream, true, null, false) as EntityModelMetadata;
          MergeEntityModelMetadata(modelMetadata);
        });
        InitializeEntityRelations(assembly);
        // True only if the assembly had at least one such resource, whether or not it held the
        // asked-for type.
        return potentialNames.Any();
      }

    }

    Func<Type, bool> _isEntityType;
    public IEnumerable<Type> GetEntityTypes() {
      return _entityAndComplexTypes.Value;
    }
    public bool IsEntityType(Type entityType) {
      return _isEntityType(entityType);
    }



    public EntityMetadata GetEntityMetadata(Type entityType) {
      lock (_lock) {
        EntityMetadata result = null;
        if (!_typeMap.TryGetValue(entityType, out result)) {
          // Types outside the entity set get null and are not cached.
          if (!IsEntityType(entityType)) {
            return null;
          }
          // If embedded metadata was loaded but lacks this type, or the assembly was already read,
          // control falls through and the metadata is built from the type itself.
          if (LoadMetadataFromEmbeddedResources(entityType.Assembly)) {
            if (_typeMap.TryGetValue(entityType, out result)) {
              return result;
            }
          }
          result = new EntityMetadata(entityType);
          _typeMap[entityType] = result;
          // Metadata built this way still needs the assembly's relations set up.
          InitializeEntityRelations(entityType.Assembly);
        }
        return result;
      }
    }

    public Type[] GetSelfAndSubtypes(Type entityType) {
      lock (_selfAndSubclassTypeMap) {
        Type[] subtypes;
        if (!_selfAndSubclassTypeMap.TryGetValue(entityType, out subtypes)) {
          // Only the assembly that declares entityType is searched, so subtypes declared elsewhere
          // are not in the result.
          subtypes = ReflectionFns.GetTypesImplementing(entityType, entityType.Assembly);
          _selfAndSubclassTypeMap[entityType] = subtypes;
        }
        return subtypes;
      }
    }

    public EntityRelation GetEntityRelation(string relationName, Assembly assembly = null) {
      // first try with the assumption that the relationName is the relationName, not the short name;
      var rel = this.GetEntityRelations().FirstOrDefault(er => er.RelationName == relationName);
      if (rel != null) return rel;
      // now try the shortName
      rel = this.GetEntityRelations().FirstOrDefault(er => er.Name == relationName);
      // With no assembly the short-name result, possibly null, is final.
      if (rel != null || assembly == null) return rel;
      // if we get here we will make another attempt after initializing relations for assembly as well.
      InitializeEntityRelations(assembly);
      // Called without the assembly, so there is only one retry.
      return GetEntityRelation(relationName);

    }

    public EntityRelation GetEntityRelation(string relationName, bool useShortName) {
      return useShortName ?
      this.GetEntityRelations().FirstOrDefault(er => er.Name == relationName) :
      this.GetEntityRelations().FirstOrDefault(er => er.RelationName == relationName);
    }

    public EntityRelation GetEntityRelation(Type entityType, string relationPropertyName) {
      // First throws InvalidOperationException when no relation of the type uses this property
      // name on either role.
      var entityRelation =
          GetEntityRelations(entityType)
            .First(r => r.Role2.RelationPropertyName.Equals(relationPropertyName) ||
                       r.Role1.RelationPropertyName.Equals(relationPropertyName));
      return entityRelation;
    }

    public IEnumerable<EntityRelation> GetEntityRelations() {
      lock (_lock) {
        // Distinct is needed because one relation is stored under several types; a new list is
        // returned so callers iterate outside the lock.
        return _relationMap.Values.SelectMany(x => x).Distinct().ToList();
      }

    }

    public IEnumerable<EntityRelation> GetEntityRelations(Type type) {
      lock (_lock) {
        List<EntityRelation> list = null;
        if (_relationMap.TryGetValue(type, out list)) {
          // A copy, so later registrations do not change what the caller holds.
          return list.ToList();
        } else {
          return _emptyRelations;
        }
      }
    }

    public IEnumerable<EntityRelation> GetEntityRelations(IEnumerable<Type> types) {

      return types.SelectMany(t => GetEntityRelations(t)).Distinct();
    }

    public EntityRelationLink GetEntityRelationLink(Type entityType, String relationPropertyName) {
      var relations = GetEntityRelations(entityType);
      // A Role2 match wins and yields ToRole2Link; Role1 is checked only if no Role2 match exists,
      // and null means neither matched.
      var r = relations.FirstOrDefault(r1 => r1.Role2.RelationPropertyName.Equals(relationPropertyName));
      if (r != null)
        return r.ToRole2Link;
      r = relations.FirstOrDefault(r2 => r2.Role1.RelationPropertyName.Equals(relationPropertyName));
      return r != null ? r.ToRole1Link : null;
    }

    public List<Assembly> EntityAssemblies {
      get {
        lock (this._lock) { return _reflectedAssemblies.ToList(); }
      }
    }

    public ReadOnlyCollection<DataEntityProperty> GetRelatedProperties(DataEntityProperty entityProperty) {
      List<DataEntityProperty> result = null;
      lock (this._lock) { _relatedPropertyMap.TryGetValue(entityProperty, out result); }
      // The shared empty collection is returned when the property has no partners; otherwise a
      // read-only wrapper over the stored list.
      return result == null ? _emptyEntityProperties : result.AsReadOnly();
    }

    public void InitializeEntityRelations(Assembly assembly) {
      lock (this._lock) {
        // An assembly counts as handled once it is in _reflectedAssemblies; UpdateRelationMap
        // initializes the assembly of each role type through here.
        if (_reflectedAssemblies.Contains(assembly)) return;
        InitializeEntityRelationsCore(assembly);
      }
    }

    internal void UpdateRelation(EntityRelation relation) {
      // Order matters: the relation must be in the relation map before parked navigation
      // properties are resolved against it.
      lock (this._lock) {
        UpdateSubtypes(relation);
        UpdatePropertyMap(relation);
        UpdateUnresolvedNavigationProperties(relation);
      }
    }

    /// <summary>
    /// Called while the entity's PropertyMetadata is still being initialized, so the assembly's
    /// relations are not set up from here (that would build the entity's metadata without this
    /// property); a property whose relation is not known yet is parked.
    /// </summary>
    internal void UpdateNavigationProperty(NavigationEntityProperty navProperty) {
      var relation = GetEntityRelation(navProperty.RelationName);
      if (relation == null) {
        RegisterNavigationProperty(navProperty);
      } else {
        navProperty.UpdateToNavigationProperty(relation);
      }
    }

    private void RegisterNavigationProperty(NavigationEntityProperty navProperty) {
      lock (this._lock) {
        List<NavigationEntityProperty> npList;
        if (!_unresolvedNavPropertiesMap.TryGetValue(navProperty.RelationName, out npList)) {
          npList = new List<NavigationEntityProperty>();
          _unresolvedNavPropertiesMap[navProperty.RelationName] = npList;
        }
        if (!npList.Contains(navProperty)) {
          npList.Add(navProperty);
        }
      }
    }

    private void InitializeEntityRelationsCore(Assembly assembly) {
      var types = ReflectionFns.GetTypesImplementing(typeof(IEntityRelations), assembly);
      types.ForEach(t => {
        object instance;
        try {
          instance = Activator.CreateInstance(t);
          // The assembly is recorded only after an instance is made, so an assembly with no
          // constructible IEntityRelations class is scanned again on later calls. Recording it
          // before the fields are read makes the InitializeEntityRelations calls from
          // UpdateRelationMap return early for this assembly instead of recursing.
          if (!_reflectedAssemblies.Contains(assembly)) _reflectedAssemblies.Add(assembly);
          // Only static fields are read; the instance just supplies the type.
          FieldInfo[] fa = instance.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
          var relations = fa.Select(fi => fi.GetValue(instance)).OfType<EntityRelation>();
          relations.ForEach(er => {
            // A relation its constructor already registered is not registered again.
            if (GetEntityRelation(er.RelationName, false) == null) UpdateRelation(er);
          });
        } catch (Exception e) {
          // A class whose construction or field read throws is skipped and traced; the other
          // classes are still processed.
          TraceFns.WriteLine("Unable to create IEntityRelations implementation type: " + t + "\nException:" + e.Message);
        }

      });
    }

    #region UpdateEntityRelations

    private void UpdateSubtypes(EntityRelation relation) {
      relation.Role1.EntitySubtypes.ForEach(t => {
        UpdateRelationMap(relation, t);
      });

      relation.Role2.EntitySubtypes.ForEach(t => {
        UpdateRelationMap(relation, t);
      });
    }
    private void UpdateUnresolvedNavigationProperties(EntityRelation relation) {

      List<NavigationEntityProperty> navigationProperties;
      // The entry is removed once the properties are resolved, so a later relation with the same
      // name finds nothing here.
      if (!_unresolvedNavPropertiesMap.TryGetValue(relation.RelationName, out navigationProperties)) return;
      navigationProperties.ForEach(np => {
        np.UpdateToNavigationProperty(relation);
        _unresolvedNavPropertiesMap.Remove(relation.RelationName);
      });
    }
    private void UpdatePropertyMap(EntityRelation relation) {

      // Properties are paired by index and mapped both ways; for example, Role1 [OrderId] with
      // Role2 [Id] gives OrderId→Id and Id→OrderId.
      for (int i = 0; i < relation.Role1.Properties.Length; i++) {
        MapAppend(relation.Role1.Properties[i], relation.Role2.Properties[i]);
        MapAppend(relation.Role2.Properties[i], relation.Role1.Properties[i]);
      }
    }
    private void UpdateRelationMap(EntityRelation relation, Type entityType) {
      // The role type's own assembly gets its relations set up first, which can register more
      // relations before this one is added.
      if (!_reflectedAssemblies.Contains(entityType.Assembly)) {
        InitializeEntityRelations(entityType.Assembly);
      }
      List<EntityRelation> relations;
      if (!_relationMap.TryGetValue(entityType, out relations)) {
        relations = new List<EntityRelation>();
        _relationMap[entityType] = relations;
      } else {
        // Contains uses EntityRelation equality, so a relation is listed at most once per type.
        if (relations.Contains(relation)) return;
      }

      relations.Add(relation);
    }
    private void MapAppend(DataEntityProperty key, DataEntityProperty value) {
      List<DataEntityProperty> relatedProperties;
      if (!_relatedPropertyMap.TryGetValue(key, out relatedProperties)) {
        relatedProperties = new List<DataEntityProperty>();
        _relatedPropertyMap[key] = relatedProperties;
      }
      relatedProperties.Add(value);
    }

    #endregion

    internal EntityReferenceBase GetEntityReferencePrototype(EntityRelationLink relationLink) {
      EntityReferenceBase prototype;
      lock (_prototypeMap) {
        if (!_prototypeMap.TryGetValue(relationLink, out prototype)) {
          // Created on first request for a link and reused for every later request.
          prototype = EntityReferenceBase.Create(relationLink);
          _prototypeMap[relationLink] = prototype;
        }

        return prototype;

      }
    }





  }
}
