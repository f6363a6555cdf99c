/*
 * Caches Entity Framework metadata so CLR types, EDM structural types and navigation properties
 * can be looked up against each other. UpdateMapFor loads one EdmKey: complex types and entity
 * types from object space go into two maps, one keyed by full name and one by client CLR Type.
 * Navigation properties that share a relationship are then paired in an inversion map. Lookups for
 * a type that has not been loaded throw or return null, so a key must be loaded first. Loading and
 * every public lookup take one static lock.
 */
namespace FensaFen.EntityModel.Edm {
  using System;
  using System.Collections.Generic;
  using System.Data.Entity.Core.Metadata.Edm;
  using System.Data.Entity.Core.Objects;
  using System.Data.Entity.Core.Objects.DataClasses;
  using System.Reflection;
  using System.Linq;
  using FensaFen.Core;
  using FensaFen.Core.Reflection;

  /// <summary>
  /// Provides access to EDM metadata information
  /// </summary>
  public class EdmMetadataHelper {

    // Singleton
    private EdmMetadataHelper() {
      // Holds the names of keys already loaded, so each key name is discovered at most once.
      KeyNames = new HashSet<String>();
    }

    /// <summary>
    /// Returns the one shared instance, built by the static initializer below.
    /// </summary>
    public static EdmMetadataHelper Instance {
      get { return __instance; }
    }

    /// <summary>
    /// Updates the poco map by discovering all of the entities associated with the given edm
    /// </summary>
    public void UpdateMapFor(EdmKey key) {
      // DiscoverEdmEntities takes no lock itself, so this lock is what keeps loading from
      // interleaving with lookups.
      lock (__lock) {
        DiscoverEdmEntities(key);
      }
    }

    /// <summary>
    /// Gets the EdmEntityTypeInfo associated with the given StructuralType.
    /// </summary>
    /// <param name="structuralType"></param>
    /// <returns></returns>
    public EdmEntityTypeInfo GetEntityInfo(StructuralType structuralType) {
      // Returns null when the match is a complex type, but still throws through GetStructuralInfo
      // when nothing matches.
      return GetStructuralInfo(structuralType) as EdmEntityTypeInfo;
    }

    /// <summary>
    /// Gets the EdmComplexTypeInfo associated with the given StructuralType.
    /// </summary>
    /// <param name="structuralType"></param>
    /// <returns></returns>
    public EdmComplexTypeInfo GetComplexTypeInfo(StructuralType structuralType) {
      return GetStructuralInfo(structuralType) as EdmComplexTypeInfo;
    }

    public EdmStructuralInfo GetStructuralInfo(StructuralType structuralType) {
      lock (__lock) {
        if (structuralType == null) { return null; }
        EdmStructuralInfo estInfo;
        // Entity infos are stored under the client CLR type's full name and complex infos under
        // the EDM type's full name, yet both are read here by structuralType.FullName.
        _edmStructuralTypeMap.TryGetValue(structuralType.FullName, out estInfo);
        if (estInfo == null) {
          throw new FensaFenException("Metadata mapping error: '" + structuralType.FullName + "' not found.");
        }
        return estInfo;
      }
    }

    /// <summary>
    /// Gets the EdmEntityTypeInfo associated with the given Client CLR type.
    /// </summary>
    /// <param name="clientClrType"></param>
    /// <param name="throwIfNotFound"></param>
    /// <returns></returns>
    public EdmStructuralInfo GetEntityInfoForClientClrType(Type clientClrType, bool throwIfNotFound = true) {
      lock (__lock) {
        if (clientClrType == null) { return null; }
        EdmStructuralInfo estInfo;
        _clientClrTypeMap.TryGetValue(clientClrType, out estInfo);
        // With throwIfNotFound false, a missing type yields null instead of an exception.
        if (estInfo == null) {
          if (throwIfNotFound) {
            throw new System.ArgumentException("Metadata mapping error: metadata for '" + clientClrType.FullName + "' was not found.  This can occur if the type does not inherit from entity, if multiple CLR types map to the same EDM type, or if invalid or incorrect metadata was loaded from the connection string.  Check the debug log for other related error messages.");
          }
        }
        return estInfo;
      }
    }

    public PropertyInfo GetInverseNavigationProperty(PropertyInfo pinfo) {
      lock (__lock) {
        PropertyBridge pb;
        // A fresh bridge matches a stored one because bridges compare by declaring type and name.
        // A property declared on a base class is looked up under that base type. Returns null when
        // the relationship has no second end.
        if (_navigationPropertiesInversionMap.TryGetValue(new PropertyBridge(pinfo), out pb)) {
          return pb.ToPropertyInfo();
        }
        return null;
      }
    }


    #region Private Method Section

    /// <summary>
    /// Runs under the lock taken in UpdateMapFor. PropertyBridge construction calls back into
    /// GetStructuralInfo, which re-enters the same lock.
    /// </summary>
    private void DiscoverEdmEntities(EdmKey key) {
      // see if we have already handled this edm 
      if (KeyNames.Contains(key.Name)) {
        return;
      }
      // The name is recorded before any loading starts, so a later call with the same name returns
      // at once.
      KeyNames.Add(key.Name);

      TraceFns.WriteLine("Loading EDM metadata for " + key.Name);
      // Hook up relation infos  by looking for relation info files.
      EntityRelation.InitializeEntityRelations(key.ClientAssembly);

      // Put complex types in map first - so complex types can be referenced by EDMX entities.
      var complexTypes = key.MetadataWorkspace.GetItems<ComplexType>(DataSpace.OSpace);
      // Complex types go in first so that entity infos built next can find them.
      complexTypes.ForEach(ct => AddComplexTypeInfo(ct, key));

      var entityTypes = key.MetadataWorkspace.GetItems<EntityType>(DataSpace.OSpace);
      // Keeps only entity sets from conceptual-space containers whose element type is an entity
      // type. Sets of any other kind, such as association sets, are dropped.
      var entitySets = key.MetadataWorkspace
                .GetItems<EntityContainer>(DataSpace.CSpace)
                .SelectMany(c => c.BaseEntitySets.Where(es => es.ElementType.BuiltInTypeKind == BuiltInTypeKind.EntityType)).ToList();
      entityTypes.ForEach(et => AddEntityInfo(et, key, entitySets));

      // Must follow the entity pass, because each bridge resolves its declaring type through the
      // structural map.
      UpdateNavigationPropertiesInversionMap(key.MetadataWorkspace);
    }

    private void AddEntityInfo(EntityType entityType, EdmKey key, IList<EntitySetBase> entitySets) {
      // A type named EdmMetadata is never mapped.
      if (entityType.Name == "EdmMetadata") { return; }
      var edmInfo = new EdmEntityTypeInfo(entityType, key, entitySets);
      // If a CLR full name is already present, the first info is kept and this one is dropped.
      if (_edmStructuralTypeMap.ContainsKey(edmInfo.ClientClrType.FullName)) { return; }

      _edmStructuralTypeMap.Add(edmInfo.ClientClrType.FullName, edmInfo);
      _clientClrTypeMap.Add(edmInfo.ClientClrType, edmInfo);

    }

    private void AddComplexTypeInfo(ComplexType complexType, EdmKey key) {
      var edmInfo = new EdmComplexTypeInfo(complexType, key);
      if (_edmStructuralTypeMap.ContainsKey(edmInfo.ComplexType.FullName)) { return; }

      _edmStructuralTypeMap.Add(edmInfo.ComplexType.FullName, edmInfo);
      _clientClrTypeMap.Add(edmInfo.ClientClrType, edmInfo);

    }

    /// <summary>
    /// Returns all EdmEntityTypes that are derived from the specified EdmEntityTypeInfo.
    /// </summary>
    /// <param name="eti"></param>
    /// <returns></returns>
    public IEnumerable<EdmEntityTypeInfo> GetDerivedTypes(EdmEntityTypeInfo eti) {
      // Returns only direct subclasses, since BaseType is compared for equality; grandchildren are
      // not included. The list is materialized inside the lock so callers can enumerate it after
      // the lock is released.
      Type baseType = eti.ClientClrType;
      lock (__lock) {
        return _clientClrTypeMap
                  .Where(kvp => kvp.Key.BaseType == baseType)
                  .Select(kvp => kvp.Value)
                  .OfType<EdmEntityTypeInfo>().ToList();
      }
    }


    private void UpdateNavigationPropertiesInversionMap(MetadataWorkspace workspace) {
      var entityTypes = workspace.GetItems<EntityType>(DataSpace.OSpace).ToList();
      var nps = entityTypes.SelectMany(e => e.NavigationProperties);
      // Grouping by relationship collects the navigation properties from both ends of each
      // association.
      var groups = nps.GroupBy(np => np.RelationshipType).ToList();
      groups.ForEach(g => AddToInversionMap(g));
    }

    private void AddToInversionMap(IGrouping<RelationshipType, NavigationProperty> group) {
      // A relationship navigable from only one side has no inverse, so nothing is recorded. Only
      // the first two members are paired. For example, Order.Customer and Customer.Orders become
      // each other's inverse.
      if (group.Count() < 2) { return; }
      var np1 = new PropertyBridge(group.ElementAt(0));
      // Skips a pair already recorded by an earlier load.
      if (_navigationPropertiesInversionMap.ContainsKey(np1)) { return; }
      var np2 = new PropertyBridge(group.ElementAt(1));
      _navigationPropertiesInversionMap.Add(np1, np2);
      // When both ends are the same property, only one entry is added, because Dictionary.Add
      // throws on a duplicate key.
      if (np1 != np2) { _navigationPropertiesInversionMap.Add(np2, np1); }
    }

    #endregion

    #region Property Section

    /// <summary>
    /// Maps each navigation property to the property at the other end of its relationship.
    /// </summary>
    private Dictionary<PropertyBridge, PropertyBridge> _navigationPropertiesInversionMap
      = new Dictionary<PropertyBridge, PropertyBridge>();

    private Dictionary<String, EdmStructuralInfo> _edmStructuralTypeMap = new Dictionary<String, EdmStructuralInfo>();
    private Dictionary<Type, EdmStructuralInfo> _clientClrTypeMap = new Dictionary<Type, EdmStructuralInfo>();
    private HashSet<String> KeyNames {
      get;
      set;
    }

    /// <summary>
    /// Dictionary key made from a declaring CLR type and a property name, built from a
    /// PropertyInfo, a NavigationProperty or the raw pair.
    /// </summary>
    private class PropertyBridge {

      public PropertyBridge(PropertyInfo pinfo) {
        DeclaringType = pinfo.DeclaringType;
        PropertyName = pinfo.Name;
      }

      public PropertyBridge(NavigationProperty navProp) {
        // Throws if the EDM declaring type has not been mapped yet.
        var estInfo = Instance.GetStructuralInfo(navProp.DeclaringType);
        DeclaringType = estInfo.ClientClrType;
        PropertyName = navProp.Name;
      }

      public PropertyBridge(Type declaringType, String propertyName) {
        DeclaringType = declaringType;
        PropertyName = propertyName;
      }

      public Type DeclaringType {
        get;
        private set;
      }

      public String PropertyName {
        get;
        private set;
      }

      public PropertyInfo ToPropertyInfo() {
        var pi = TypeFns.FindPropertyCached(DeclaringType, PropertyName, false, false);
        return pi;
      }

      public NavigationProperty ToNavigationProperty() {
        // The cast fails if the type maps to a complex type. First throws if no navigation
        // property has this name.
        var eti = (EdmEntityTypeInfo)Instance.GetEntityInfoForClientClrType(DeclaringType);
        var np = eti.EdmEntityType.NavigationProperties.First(navProp => navProp.Name.Equals(PropertyName));
        return np;
      }

      #region Overrides Section

      public override Int32 GetHashCode() {
        // Hashes the same two fields Equals compares, so equal bridges land in the same dictionary
        // bucket.
        return DeclaringType.GetHashCode() ^ PropertyName.GetHashCode();
      }

      public override Boolean Equals(Object obj) {
        var other = obj as PropertyBridge;
        if (other == null) { return false; }
        return other.DeclaringType.Equals(DeclaringType) &&
          other.PropertyName.Equals(PropertyName);
      }

      public static Boolean operator ==(PropertyBridge a, PropertyBridge b) {
        // If both are null, or both are same instance, return true.
        if (Object.ReferenceEquals(a, b)) {
          return true;
        }

        // If one is null, but not both, return false.
        if (((Object)a == null) || ((Object)b == null)) {
          return false;
        }

        return a.Equals(b);
      }

      public static Boolean operator !=(PropertyBridge a, PropertyBridge b) {
        return !(a == b);
      }

      #endregion
    }

    #endregion

    #region Static Member Section

    /// <summary>
    /// A single static lock guards all maps; every public lookup takes it.
    /// </summary>
    private static Object __lock = new Object();

    /// <summary>
    /// Created eagerly by the static initializer, before any caller can reach Instance.
    /// </summary>
    private static EdmMetadataHelper __instance = new EdmMetadataHelper();

    #endregion



  }
}
