namespace FensaFen.EntityModel {
  using System;
  using System.Linq;
  using System.Collections.Generic;
  using System.ServiceModel;
  using FensaFen.Core;
  using FensaFen.EntityModel.Core;
  using System.Reflection;

  internal class IdFixupHelper {

    /// <summary>
    /// After a save, swaps temporary ids for the real ids issued by each data source and writes
    /// them into every added or modified record that holds them. TempIdMap is always set on return,
    /// even when nothing is mapped, so later steps can read it without a null check.
    /// </summary>
    public static void MapTempIdsToRealIds(SaveWorkState workState, DataSourceResolver dataSourceResolver) {
      if (workState.TempIds == null || !workState.TempIds.Any()) {
        // No mapping necessary, so just exit early to avoid building up an IdMap unnecessarily.
        workState.TempIdMap = new UniqueIdMap();
        return;
      }

      workState.TempIdMap = BuildRealIdMap(workState.TempIds, dataSourceResolver);

      // If there are no new ids resolved, then exit.
      if (!workState.TempIdMap.Any()) return;

      DoIdMapping(workState.TempIdMap, workState.EntityWrappersGroupedByType);
    }
    
    /// <summary>
    /// Ids are grouped by entity type, those groups by data source key, and each source's generator
    /// is called once with all of its ids. For example, ids from two types that share one data
    /// source reach a single GetRealIdMap call.
    /// </summary>
    public static UniqueIdMap BuildRealIdMap(UniqueIdCollection tempIds, DataSourceResolver dataSourceResolver) {
      // First step is to partition ids by DataEntityProperty (property defines the type and the column / typename in the backingstore), and then
      // by DataSource (which defines the datasource where values are obtained).  
      var propFn = tempIds.GroupBy(uid => uid.Property.EntityType);
      var groupsByDataSource = propFn.GroupBy(g => dataSourceResolver.GetDataSourceKey(g.Key));
      // select each group into a tuple containing the datasource key and all of the ids retrieved for the datasource.
      var idsBySource = groupsByDataSource.Select(g => 
        Tuple.Create(g.Key, g.SelectMany(g2 => g2)));

      var map = new UniqueIdMap();

      // Now iterate thru ids by dataSource and get real ids.
      foreach (var tpl in idsBySource) {
        var dataSourceKey = tpl.Item1;
        // SelectMany over the type groups merges them back into one flat collection per data
        // source.
        var tempIdCollection = new UniqueIdCollection(tpl.Item2);
        var idGenerator = dataSourceResolver.GetIdGenerator(dataSourceKey.Name);
        var idMap = idGenerator.GetRealIdMap(tempIdCollection, dataSourceKey);
        map.AddMap(idMap);
      }
      return map;
    }

    /// <summary>
    /// Maps the ids of all entities in the cache, with change notification suspended on every entity group while the mapping runs.
    /// </summary>
    /// <param name="idMap"></param>
    /// <param name="entityCache"></param>
    public static void DoIdMapping(UniqueIdMap idMap, EntityCache entityCache) {
      // The groups are copied to a list, and their flags are read in that same order. This lets
      // the finally block restore each group's own flag by index.
      var entityGroups = entityCache.EntityGroups.ToList();
      var notificationFlags = entityGroups.Select(eg => eg.ChangeNotificationEnabled).ToList();
      try {
        // Notifications stay off while raw values are rewritten, and the finally block turns them
        // back to their earlier values even if mapping throws.
        entityGroups.ForEach(eg => eg.ChangeNotificationEnabled = false);
        var wrappersGroupedByType = entityCache.EntityGroups.Cast<IGrouping<Type, EntityWrapper>>().ToList();
        DoIdMapping(idMap, wrappersGroupedByType);
      } finally {
        EnumerableFns.ForEach(entityGroups, (eg, i) => eg.ChangeNotificationEnabled = notificationFlags[i]);
      }
    }

    /// <summary>
    /// The <paramref name="wrappersGroupedByType"/> parameter is a grouping of EntityWrappers by Type, where each group of EntityWrappers ALL map to the same table in the datastore. In other
    /// clients this property is usually just a list of entities from the same type ( where the 'Type' refers to the DotNet or CLR type of the entities in the group) that is given to the 'DataSourceHelper' for a specific datastore when a save operation fires.  
    /// </summary>
    /// <param name="idMap"></param>
    /// <param name="wrappersGroupedByType"></param>
    public static void DoIdMapping(UniqueIdMap idMap, IEnumerable<IGrouping<Type, EntityWrapper>> wrappersGroupedByType) {
      // Each distinct key property is handled once, no matter how many temp ids it owns.
      var dataProps = idMap.Select(kvp => kvp.Key.Property).Distinct();
      foreach (var dataProp in dataProps) {
        // now get all of the properties (across subtypes) that point to this key.
        // We will get all of the related properties first - in a breadth first search.
        // I think all of the related properties are always subtypes ( i.e. if we have subtypes and properties within the subtypes, then we'll only
        // get the subtypes and thier respective properties - but no properties on the base type -  except for the one given as a passed in arg.
        // We should therefore never get lists of related props that have collections containing somes subtypes and not others.
        var relatedProperties = new List<DataEntityProperty>();
        relatedProperties.Add(dataProp);
        var thisLevelProps = new List<DataEntityProperty>(relatedProperties);
        // Breadth-first walk over related properties. Already collected properties are filtered
        // out, so cycles between relations end the loop. It stops when a level adds nothing new.
        while (true) {
          thisLevelProps = thisLevelProps.SelectMany(p => EntityRelation.GetRelatedProperties(p).Where(p2 => !relatedProperties.Contains(p2))).ToList();
          if (!thisLevelProps.Any()) break;
          relatedProperties.AddRange(thisLevelProps);
        }

        // now that we have our breadth first list of related properties we are going to iterate and map all ids that exist in the batch.
 
        foreach (var relatedProp in relatedProperties) {
          // first retrieve the right list of entities to work with based on the RP's declaring type
          var subTypes = EntityMetadataStore.Instance.GetSelfAndSubtypes(relatedProp.EntityType);
          // Groups are matched against the declaring type and all of its subtypes, so derived
          // entity groups get their values rewritten too.
          var wrappers = wrappersGroupedByType.Where(g => subTypes.Contains(g.Key));
          if (wrappers.Any()) {
            // iterate through the InProgressList, then for each entity iterate through all RPs in the relatedProps.
            foreach (var eWrapper in wrappers.SelectMany(g => g.Where(e => e.EntityState.IsAddedOrModified()))) {
              var oldValue = eWrapper.GetValueRaw(relatedProp);
              if (oldValue != null) {
                // just continue if relProp holds a null value.
                var keyToLookFor = new UniqueId(dataProp, oldValue);
                object newRealIdValue = null;
                idMap.TryGetValue(keyToLookFor, out newRealIdValue);
                // Values with no entry in the map are left as they are, so ids that are already
                // real go through unchanged.
                if (newRealIdValue != null) {
                  eWrapper.SetValueRaw(relatedProp, newRealIdValue);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Checks before a save that every record linked to a temp id used by the given records is also
    /// in the save. Otherwise throws EntityManagerSaveException listing the missing entities, and
    /// on success returns the distinct temp ids those records use.
    /// </summary>
    internal static List<UniqueId> ValidateTempIds(EntityManager entityManager, IList<EntityWrapper> entityWrappers) {
      // tempIdEntityListMap is a map of each temp id to a list of entities that are associated to it either directly or through a FK relationship.
      // Note: we actually store each entity in the list twice - the key is the property as it is referenced in the entity but the list is all of those properties with the same value.
      var tempIdEntityListMap = new Dictionary<UniqueId, List<object>>();
      foreach (var gByProp in entityManager.TempIds.GroupBy(tid => tid.Property)) {
        var eg = entityManager.GetEntityGroup(gByProp.Key.EntityType);
        var subTypes = EntityMetadataStore.Instance.GetSelfAndSubtypes(eg.EntityType);
        // relations to-many side
        var relations = EntityRelation.GetEntityRelations(subTypes);
        // All 'non' many to many only where EntityType is on the from role.
        var fromLinks = relations.SelectMany(rel => rel.Links.Where(l => eg.EntityType.IsAssignableFrom(l.FromRole.EntityType) &&
         (l.FromRole.Multiplicity != Multiplicity.Many || rel.IsManyToMany)));
        var fromManyNavProps = fromLinks.Select(l => l.ToNavigationEntityProperty).Where(nep => nep != null).ToList();
        foreach (var uniqueId in gByProp) {
          var entity = entityManager.FindEntity(new EntityKey(uniqueId.Property.EntityType, uniqueId.Value));
          var list = new List<object>();
          // Add throws if the same UniqueId appears twice in TempIds.
          tempIdEntityListMap.Add(uniqueId, list);
          list.Add(entity);
          foreach (var navProp in fromManyNavProps) {
            var entRef = navProp.GetEntityReference(entity);
            if (!entRef.IsEmpty) {
              list.AddRange(entRef.Values.Cast<object>());
            }
          }
        }
      }

      // next - for each entity - see what uniqueids are associated and make sure that they were given in entityWrappers
      var tempIdsForEntity = tempIdEntityListMap.SelectMany(kvp => kvp.Value.Select(entity => Tuple.Create(entity, kvp.Key)));
      // Inverts the map so that each entity points to every temp id it is tied to. An entity
      // reached through more than one id appears under each of them.
      var entityTempIdListLookup = tempIdsForEntity.ToLookup(tpl => tpl.Item1, tpl => tpl.Item2);
      var tempIdsForOrigEntities = entityWrappers.SelectMany(ew => entityTempIdListLookup[ew.Entity]).Distinct().ToList();
      var allTempIdEntities = tempIdsForOrigEntities.SelectMany(tempId => tempIdEntityListMap[tempId]);
      // Except compares entities with their own equality and drops duplicates. Only the first
      // missing entity is named in the message, and the full list goes on the exception.
      var missingEntities = allTempIdEntities.Except(entityWrappers.Select(ew => ew.Entity)).ToList();
      if (missingEntities.Any()) {
        var msg = String.Format("An entity or entities containing a referenced temporary Id is missing from the list of entities provided. Missing entities include: {0}.  See exception members for more details", EntityWrapper.Wrap(missingEntities.First()).EntityKey);
        throw new EntityManagerSaveException(msg, null, missingEntities);
      }
      return tempIdsForOrigEntities;
    }
    
  }
  
}
