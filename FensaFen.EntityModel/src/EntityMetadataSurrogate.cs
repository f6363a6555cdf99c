/*
 * Lets EntityMetadata travel as a data contract and be rebuilt on the receiving side. When
 * sending, the surrogate wraps an existing EntityMetadata and each DataMember getter reads from
 * it. When receiving, the setters fill the private fields, and ToEntityMetadata turns them into an
 * EntityMetadataContext for the context-taking constructor. Property surrogates come from
 * SurrogateHelper's per-thread cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  [DataContract()]
  public class EntityMetadataSurrogate {

    private EntityMetadata _originalValue;
    private Type _entityType;
    private string _defaultEntitySetName;
    private string _defaultEntityContainerName;
    private string _dataSourceKeyName;
    private List<DataEntityProperty> _dataProperties;
    private List<NavigationEntityProperty> _navProperties;

    public EntityMetadataSurrogate(EntityMetadata entityMetadata) {
      _originalValue = entityMetadata;
    }

    internal EntityMetadata ToEntityMetadata() {

      // A surrogate built from an existing EntityMetadata hands it back as is; the private fields
      // are filled only by the setters.
      if (_originalValue != null)
        return _originalValue;

      // Both property lists must have been set; data properties come first, then navigation
      // properties, in one list.
      var context = new EntityMetadataContext(_entityType) {
        EntitySetName = _defaultEntitySetName,
        EntityContainerName = _defaultEntityContainerName,
        DataSourceKeyName = _dataSourceKeyName,
        EntityProperties = _dataProperties.Cast<EntityProperty>().Concat(
          _navProperties.Cast<EntityProperty>()).ToList()
      };
      
      var entityMetadata = new EntityMetadata(context);
      return entityMetadata;
    }

    /// <summary>
    /// Getters read _originalValue, so they work only on a surrogate made with the public
    /// constructor.
    /// </summary>
    [DataMember()]
    internal ITypeWrapper EntityTypeWrapper {
      get {
        return _originalValue.EntityType.CreateTypeWrapper();
      }
      set {
        _entityType = value.Type;
      }
    }

    [DataMember()]
    internal string DefaultEntitySetName {
      get {
        return _originalValue.DefaultEntitySetName;
      }
      set {
        _defaultEntitySetName = value;
      }
    }

    [DataMember()]
    internal string DefaultEntityContainerName {
      get {
        return _originalValue.DefaultEntityContainerName;
      }
      set {
        _defaultEntityContainerName = value;
      }
    }

    [DataMember()]
    internal string DataSourceKeyName {
      get {
        return _originalValue.DataSourceKeyName;
      }
      set {
        _dataSourceKeyName = value;
      }
    }

    [DataMember()]
    internal List<DataEntityPropertySurrogate> DataProperties {
      get {
        // On one thread, a data property that was already converted gets back its cached
        // surrogate.
        return _originalValue.DataProperties.Select(dp => SurrogateHelper.Get(dp, (x) => new DataEntityPropertySurrogate(x))).ToList();
      }
      set {
        _dataProperties = value.Select(sur => sur.ToDataEntityProperty()).ToList();
      }
    }

    [DataMember()]
    internal List<NavigationEntityPropertySurrogate> NavProperties {
      get {
        return _originalValue.NavigationProperties.Select(np => SurrogateHelper.Get(np, (x) => new NavigationEntityPropertySurrogate(x))).ToList();
      }
      set {
        _navProperties = value.Select(sur => sur.ToNavigationEntityProperty()).ToList();
      }
    }

  }
}
