/*
 * Stands in for EntityMetadata in data-contract serialization. When built from an existing
 * EntityMetadata, the DataMember getters read from that original and turn its data and navigation
 * properties into their own surrogates through SurrogateHelper. A deserialized instance is filled
 * only through the setters, which store plain values in private fields, and ToEntityMetadata then
 * rebuilds an EntityMetadata from them via an EntityMetadataContext. SurrogateHelper keeps one
 * surrogate per property object on each thread until Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  [DataContract]
  public class EntityMetadataSurrogate {
    
    public EntityMetadataSurrogate(EntityMetadata entityMetadata) {
      _originalValue = entityMetadata;
    }

    private EntityMetadata _originalValue;
    private Type _entityType;
    private String _defaultEntitySetName;
    private String _defaultEntityContainerName;
    private String _dataSourceKeyName;
    private List<DataEntityProperty> _dataProperties;
    private List<NavigationEntityProperty> _navProperties;

    internal EntityMetadata ToEntityMetadata() {

      // An instance that wraps a live EntityMetadata hands it back unchanged, so no rebuild
      // happens on the sending side.
      if (_originalValue != null) {
        return _originalValue;
      }

      var context = new EntityMetadataContext(_entityType) {
        EntitySetName = this._defaultEntitySetName,
        EntityContainerName = this._defaultEntityContainerName,
        DataSourceKeyName = this._dataSourceKeyName,
        EntityProperties = _dataProperties.Cast<EntityProperty>().Concat(_navProperties.Cast<EntityProperty>()).ToList()
      };
      
      return new EntityMetadata(context);
      
    }

    [DataMember]
    internal ITypeWrapper EntityTypeWrapper {
      get {
        return _originalValue.EntityType.CreateTypeWrapper();
      }
      set {
        // Only the wrapped Type is kept, which becomes the EntityType of the rebuilt metadata.
        _entityType = value.Type;
      }
    }

    [DataMember]
    internal string DefaultEntitySetName {
      get {
        return _originalValue.DefaultEntitySetName;
      }
      set {
        _defaultEntitySetName = value;
      }
    }

    [DataMember]
    internal string DefaultEntityContainerName {
      get {
        return _originalValue.DefaultEntityContainerName;
      }
      set {
        this._defaultEntityContainerName = value;
      }
    }

    [DataMember]
    internal string DataSourceKeyName {
      get {
        return _originalValue.DataSourceKeyName;
      }
      set {
        _dataSourceKeyName = value;
      }
    }

    [DataMember]
    internal List<DataEntityPropertySurrogate> DataProperties {
      get {
        return _originalValue.DataProperties.Select((dp) => {
          return SurrogateHelper.Get<DataEntityProperty, DataEntityPropertySurrogate>(dp, x => new DataEntityPropertySurrogate(x));
        }).ToList();
      }
      set {
        // Each incoming surrogate is converted back into a real DataEntityProperty at the moment
        // of assignment.
        _dataProperties = value.Select((sur) => {
          return sur.ToDataEntityProperty();
        }).ToList();
      }
    }

    [DataMember]
    internal List<NavigationEntityPropertySurrogate> NavProperties {
      get {
        return _originalValue.NavigationProperties.Select((np) => {
          return SurrogateHelper.Get<NavigationEntityProperty, NavigationEntityPropertySurrogate>(np, x => new NavigationEntityPropertySurrogate(x));
        }).ToList();
      }
      set {
        _navProperties = value.Select((sur) => {
          return sur.ToNavigationEntityProperty();
        }).ToList();
      }
    }
  }

  class EntityMetadataContext {
    
    public EntityMetadataContext(Type entityType) {
      EntityType = entityType;
    }
    public System.Type EntityType { get; private set; }
    public string EntitySetName { get; set; }
    public string EntityContainerName { get; set; }
    public string DataSourceKeyName { get; set; }
    public List<EntityProperty> EntityProperties { get; set; }
  }

  class SurrogateHelper {

    /// <summary>
    /// ThreadStatic gives each thread its own map, so a field initializer would run only once;
    /// hence the lazy creation below.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<Object, Object> __surrogateMap;

    /// <summary>
    /// Keyed on the source object, the first call runs func and caches its result; later calls for
    /// that same object return the cached surrogate, so a shared property yields one surrogate
    /// instance.
    /// </summary>
    public static U Get<T,U>(T source, Func<T,U> func ) {

      if ( __surrogateMap == null ) {
        __surrogateMap = new Dictionary<object, object>();
      }
      Object surrogate;
      if ( ! __surrogateMap.TryGetValue(source, out surrogate)) {
        surrogate = func(source);
        __surrogateMap[source] = surrogate;
      }
      return (U) surrogate;
    }

    /// <summary>
    /// Clears only the calling thread's map; otherwise entries persist across serializations.
    /// </summary>
    public static void Reset() {
      if ( __surrogateMap != null ) {
        __surrogateMap.Clear();
      }
    }
  }
}
