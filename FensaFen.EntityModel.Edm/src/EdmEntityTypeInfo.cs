using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Core.Metadata.Edm;
using System.Diagnostics.CodeAnalysis;
using FensaFen.Core;
using FensaFen.Core.Reflection;
using System.Reflection;
using System.Data.Entity.Core.Objects;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// EDM aware EntityTypeInfo.
  /// </summary>
  public class EdmEntityTypeInfo: EdmStructuralInfo {

    private Dictionary<string, List<int>> _navigationPropertyMap;
    private IList<EdmEntityTypeInfo> _derivedTypes = null;
    private IList<PropertyInfo> _concurrencyProperties = null;
    private IList<Action<object, object>> _keyPropertySetFns = null;

    public EdmEntityTypeInfo(EntityType entityType, EdmKey key, IList<EntitySetBase> entitySets):
      base(entityType, key) {
      // The type is mapped into EDM space so the set lookup compares against conceptual element
      // types.
      var edmEntityType = (EntityType)key.MetadataWorkspace.GetEdmSpaceType(entityType);
      DefaultEntitySetName = GetDefaultEntitySetName(edmEntityType, entitySets);
    }

    /// <summary>
    /// Returns the EDM entity type corresponding to the EntityType associated with this instance.
    /// </summary>
    public EntityType EdmEntityType {
      get { return StructuralType as EntityType; }
    }

    /// <summary>
    /// Returns a list of entity types that are derived from this entity type.
    /// </summary>
    public IList<EdmEntityTypeInfo> DerivedTypes {
      get {
        // Lazy creation is done under a lock on the instance so it is built once across threads.
        lock (this) {
          if (_derivedTypes == null) {
            _derivedTypes = EdmMetadataHelper.Instance.GetDerivedTypes(this).ToList();
          }
        }
        return _derivedTypes;
      }
    }

    /// <summary>
    /// Returns an IEnumerable of all the EdmTypes corresponding to this entity and its base types.
    /// </summary>
    public IEnumerable<EntityType> SelfAndBaseEdmTypes {
      get {
        var tmpType = EdmEntityType;
        while (tmpType != null) {
          yield return tmpType;
          // The walk ends when the base is missing or is not an EntityType.
          tmpType = tmpType.BaseType as EntityType; 
        }
      }
    }

    /// <summary>
    /// Returns a list of Setter methods for the entity type key.  This value is lazily initialized.
    /// </summary>
    public IList<Action<object, object>> KeyPropertySetFns {
      get {
        if (_keyPropertySetFns == null) {
          var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
          // Setters follow KeyMembers order, so keyValues given to SetKeyPropertyValues must use
          // the same order. NonPublic is included so non-public key properties can still be set.
          _keyPropertySetFns = EdmEntityType.KeyMembers.Select(k => ClientClrType.GetProperty(k.Name, flags).BuildPropertySetMemoized()).ToList();
        }
        return _keyPropertySetFns;
      }

    }


    /// <summary>
    /// Set the entity key values
    /// </summary>
    public void SetKeyPropertyValues(EntityObject entity, object[] keyValues) {
      // keyValues needs at least one entry per key member; a shorter array throws
      // IndexOutOfRangeException.
      KeyPropertySetFns.ForEach((f, i) => f(entity, keyValues[i]));
    }

    /// <summary>
    /// Returns a list of PropertyInfos for the concurrency properties for this entity.
    /// </summary>
    public IList<PropertyInfo> ConcurrencyProperties {
      get {
        if (_concurrencyProperties == null) {
          // GetProperty is called without binding flags, so only public properties are found; any
          // others come back null.
          _concurrencyProperties = ClientMetadata.ConcurrencyProperties.Select(p => ClientClrType.GetProperty(p.Name)).ToList();
        }
        return _concurrencyProperties;
      }
    }

    /// <summary>
    /// Returns whether this entity type has any derived entity types.
    /// </summary>
    public bool HasDerivedTypes {
      get { return DerivedTypes.Count > 0; }
    }

    /// <summary>
    /// Builds the fixup lookup table
    /// </summary>
    private void BuildEntityRefFixupHelpers() {
      BuildNavigationPropertyMap();
      var eprops = this.ClientClrType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(pi => pi.PropertyType.IsGenericType && pi.PropertyType.GetGenericTypeDefinition() == typeof(EntityReference<>));
    }

    internal List<int> GetNavigationPropertyOrdinals(string navigationPropertyName) {
      // The map is built under the same instance lock as DerivedTypes, so it is created only once.
      lock (this) {
        if (_navigationPropertyMap == null) {
          BuildNavigationPropertyMap();
        }
      }
      List<int> result = null;
      // An unknown navigation property name returns null, not an empty list.
      _navigationPropertyMap.TryGetValue(navigationPropertyName, out result);
      return result;
    }
    private void BuildNavigationPropertyMap() {
      _navigationPropertyMap = new Dictionary<string, List<int>>();
      ReadOnlyMetadataCollection<NavigationProperty> navigationProperties = EdmEntityType.NavigationProperties;

      foreach (NavigationProperty navigationProperty in navigationProperties) {
        var relationName = EntityRelation.GetFullyQualifiedRelationName(ClientClrType, navigationProperty.RelationshipType.Name);
        var entityRelation = EntityMetadataStore.Instance.GetEntityRelation(relationName, ClientClrType.Assembly);
        if (entityRelation == null) {
          // Relations that are not found are traced and skipped, so that property gets no map
          // entry.
          TraceFns.WriteLine(string.Format("EntityRelation {0} not found", relationName));
          continue;
        }
        DataEntityProperty[] properties;
        // This selects the role whose entity type this CLR type can be assigned to, and uses that
        // side's properties.
        if (entityRelation.Role2.EntityType.IsAssignableFrom(ClientClrType)) {
          properties = entityRelation.Role2.Properties;
        } else {
          properties = entityRelation.Role1.Properties;
        }
        List<int> fixupLookup;
        // When any property is part of the key, an empty list is stored and no ordinals are
        // recorded.
        if (properties.Any(p => p.IsPartOfKey)) {
          fixupLookup = new List<int>();
        } else {
          fixupLookup = properties.Select(p => ClientMetadata.DataProperties[p.Name].Ordinal).ToList();
        }
        // Add throws if the same navigation property name appears twice.
        _navigationPropertyMap.Add(navigationProperty.Name, fixupLookup);
      }
    }

    private static string GetDefaultEntitySetName(EntityType entityType, IList<EntitySetBase> entitySets) {
      EntitySetBase entitySet;
      EdmType baseType = entityType;
      while (baseType != null) {
        // Reference comparison of metadata objects; the search climbs base types until a set whose
        // element type matches is found.
        entitySet = entitySets.FirstOrDefault(es => (object)es.ElementType == (object)baseType);
        if (entitySet != null) {
          return entitySet.Name;
        } 
        baseType = baseType.BaseType;
      }
      // Types whose hierarchy has no entity set get an empty name.
      return string.Empty;
    }

  }
}
