using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel
{
    /// <summary>
    /// Swaps temporary ids for real ids during a save and checks that every entity tied to a
    /// temporary id is part of the save.
    /// </summary>
    internal class IdFixupHelper
    {
        /// <summary>
        /// Replaces temporary Ids in the entities of the <paramref name="workState"/> with real Ids.
        /// </summary>
        /// <param name="workState"></param>
        /// <param name="dataSourceResolver"></param>
        public static void MapTempIdsToRealIds(SaveWorkState workState, DataSourceResolver dataSourceResolver)
        {
            // With no temporary ids, an empty map still replaces any earlier map, so later steps
            // never read a stale or null TempIdMap.
            if (workState.TempIds == null || !workState.TempIds.Any())
            {
                workState.TempIdMap = new UniqueIdMap();
                return;
            }

            workState.TempIdMap = BuildRealIdMap(workState.TempIds, dataSourceResolver);

            // Generators may return no pairs; rewriting entity values is then skipped.
            if (!workState.TempIdMap.Any())
            {
                return;
            }

            DoIdMapping(workState.TempIdMap, workState.EntityWrappersGroupedByType);
        }

        /// <summary>
        /// Converts the <paramref name="tempIds" /> to real Ids.
        /// </summary>
        /// <param name="tempIds">The temporary ids.</param>
        /// <param name="dataSourceResolver"> The resolver</param>
        /// <returns></returns>
        public static UniqueIdMap BuildRealIdMap(UniqueIdCollection tempIds,
            DataSourceResolver dataSourceResolver)
        {
            // Temporary ids are grouped first by entity type and then by data source key, so each
            // id generator gets one batch for its source. For example, Order and Employee ids on
            // one source make a single call.
            var groupByEntityType =
                tempIds.GroupBy(uid => uid.Property.EntityType);

            var groupByDataSourceKey =
                groupByEntityType.GroupBy(g => dataSourceResolver.GetDataSourceKey(g.Key));

            // Each data source key is paired with the flattened ids of all entity types that
            // resolve to it.
            var idMaps = groupByDataSourceKey.Select(
                g => Tuple.Create(g.Key, g.SelectMany(g2 => g2)));

            var tempToRealIdMap = new UniqueIdMap();

            foreach (var pair in idMaps)
            {
                var dataSourceKey = pair.Item1;
                var tempIdList = new UniqueIdCollection(pair.Item2);
                var idGenerator = dataSourceResolver.GetIdGenerator(dataSourceKey.Name);
                var realIdMap = idGenerator.GetRealIdMap(tempIdList, dataSourceKey);
                // The maps from each data source are merged into one map.
                tempToRealIdMap.AddMap(realIdMap);
            }

            return tempToRealIdMap;
        }

        public static void DoIdMapping(UniqueIdMap idMap, EntityCache entityCache)
        {
            // The groups are snapshotted to a list so the saved flags and the restore loop index
            // the same groups in the same order.
            var groups = entityCache.EntityGroups.ToList();
            var notificationFlags = groups.Select(f => f.ChangeNotificationEnabled).ToList();
            try
            {
                // Change notification is switched off while raw ids are rewritten, and the finally
                // block restores each group's own earlier flag even if mapping throws.
                groups.ForEach(f => f.ChangeNotificationEnabled = false);
                var entityWrappers = entityCache.EntityGroups.Cast<IGrouping<Type, EntityAspect>>();
                IdFixupHelper.DoIdMapping(idMap, entityWrappers.ToList());
            }
            finally
            {
                groups.ForEach((f,i) => f.ChangeNotificationEnabled = notificationFlags[i]);
            }
        }

        public static void DoIdMapping(UniqueIdMap idMap, IEnumerable<IGrouping<Type, EntityAspect>> wrappersGroupedByType)
        {
            // Each distinct key property in the map is processed once, together with every
            // property linked to it.
            var propertiesInMap = idMap.Select(kvp => kvp.Key.Property).Distinct();

            foreach (var prop in propertiesInMap)
            {
                var relatedProperties = new List<DataEntityProperty>();
                relatedProperties.Add(prop);

                // The lambda drops properties already gathered, so the walk below always ends,
                // even on cyclic relations.
                Func<DataEntityProperty, IEnumerable<DataEntityProperty>> related = null;
                related = p =>
                        EntityMetadataStore.Instance.GetRelatedProperties(p).
                            Where(p2 => !relatedProperties.Contains(p2));

                var related1 = new List<DataEntityProperty>(relatedProperties);
                // Breadth-first closure: each pass takes only newly found related properties and
                // stops when a pass finds none. For example, Employee.Id leads to
                // Order.EmployeeId, which leads on to anything linked from that.
                while (true)
                {
                    var related2 = related1;
                    related1 = related2.SelectMany(related).ToList();
                    if (!related1.Any()) break;
                    relatedProperties.AddRange(related1);
                }

                foreach (var relatedProp in relatedProperties)
                {
                    // examine only the entities that contain this property
                    // but we will consider subtypes as well which is slightly
                    // redundant for the same property but required to extract and map 
                    // temp keys along navigations.
                    var subTypes = EntityMetadataStore.Instance.GetSelfAndSubtypes(relatedProp.EntityType);
                    // A property is declared on a base type, so groups for every subtype must be
                    // scanned as well.
                    var groupsForType = wrappersGroupedByType.Where(g => subTypes.Contains(g.Key));
                    
                    if (groupsForType.Any())
                    {
                        // examine only the added and modified entities
                        var addedModified = groupsForType.SelectMany(g => g.Where(e => 
                            e.EntityState.IsAddedOrModified()));
                        foreach (var entity in addedModified)
                        {
                            // Each relevant property of each wrapper will be examined in turn against the map.
                            var val = entity.GetValueRaw(relatedProp);
                            if (val == null)
                            {
                                continue;
                            }
                            // The lookup key uses the root property prop, not relatedProp, because
                            // map keys are (key property, temp value). A foreign key holding a
                            // temp value therefore matches its parent's entry.
                            var uid = new UniqueId(prop, val);
                            object newId = null;
                            // Values with no entry in the map, or whose entry maps to null, are
                            // left as they are.
                            if (idMap.TryGetValue(uid, out newId) && newId != null)
                            {
                                entity.SetValueRaw(relatedProp, newId);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Validates that all Temp Ids referenced in the entities are contained in the entityWrappers list.
        /// </summary>
        /// <param name="entityManager"></param>
        /// <param name="entityWrappers"></param>
        /// <returns></returns>
        internal static List<UniqueId> ValidateTempIds(EntityManager entityManager, IList<EntityAspect> entityWrappers)
        {
            // Builds a Dictionary (tempIdEntityListMap) where Key = a Temp Id UniqueId, and Value = a List of Entities that reference that TempId.
            // Will help quickly find all the entities that reference the same temp id later below.
            var tempIdEntityListMap = new Dictionary<UniqueId, List<Object>>();
            // Group all of the TempIds by the Entity DataProperty
            foreach (var g in entityManager.TempIds.GroupBy(tid => tid.Property))
            {
                // For each DataPropery group, find the 'owning' Entity (it it exists in the manager)
                var entityGroup = entityManager.GetEntityGroup(g.Key.EntityType);
                // Get the set of NavigationEntityProperties that are marked as 'WithForeignKeyProperty'
                // i.e. this is the navigation prop half of the FK - PK relationship.
                // We will use these to find the many side of a 1-Many relation that has a temp key in it 
                // i.e. the Order.EmployeeId is 'missing' when an Employee is being inserted and an Order has 
                // been hooked up to it in the same save operation.  Since this save does not know the real
                // id of the Employee.Id that is being inserted, there is a temp id used in its place, and
                // for the save to succeed later on it must be replaced by the real id after Employee is saved.  If the Order.Employee 
                // navigation prop is not set the user is missing the same entity in the save.  If it is set we can auto-add the Order.
                var selfAndSubtypes = EntityMetadataStore.Instance.GetSelfAndSubtypes(entityGroup.EntityType);
                // Only links whose source role is this type (or a base of it), and which are not
                // the many side unless many-to-many, give navigation properties that reach
                // entities holding this temp id as a foreign key.
                var dataEntityRelations = EntityMetadataStore.Instance.GetEntityRelations(selfAndSubtypes);
                var links = dataEntityRelations.SelectMany(rel => rel.Links.Where(l => entityGroup.EntityType.IsAssignableFrom(l.FromRole.EntityType)
                    && (l.FromRole.Multiplicity != Multiplicity.Many || rel.IsManyToMany)));
                
                var navProps = links.Select(l => l.ToNavigationEntityProperty).Where(nep => nep != null).ToList<NavigationEntityProperty>();

                foreach (var uid in g)
                {
                    // look for the 'owning' Entity for each tempId
                    var entity = entityManager.FindEntity(new EntityKey(uid.Property.EntityType, uid.Value));
                    // Temp ids with no matching cached entity get no entry, so they are never
                    // validated.
                    if (entity == null) // no matching entity in manager.
                    {
                        continue;
                    }
                    var entityList = new List<Object>();
                    // Add throws on a duplicate key. This relies on each temp id appearing once in
                    // TempIds.
                    tempIdEntityListMap.Add(uid, entityList);
                    entityList.Add(entity);
                    // Now see if the navigation properties on this tempId's 'owning' Entity, point to some other entities for the many side of a 1-Many with a missing PK
                    foreach (var navProp in navProps)
                    {
                        var entityRef = navProp.GetEntityReference(entity);
                        if (!entityRef.IsEmpty)
                        {
                            // Entities reached through these navigations are recorded as users of
                            // the same temp id.
                            entityList.AddRange(entityRef.Values.Cast<Object>());
                        }
                    }
                    // if any are found then they belong in the list of entities for this particular tempId.
                }
            }

            // What we really want at this point is a dictionary that is 'reversed', tempIdeneityListMap was built keyed by TempId - with a list of
            // entities as the value side.  For the validation below we want to convert this map to keyed by Entity - with a list of all the TempIds
            // found in that Entity as the value side. (One entity may contain multiple tempIds.)
            // we only need the ability to look up by entity going forward

            var tempIdEntityListPairs = tempIdEntityListMap.SelectMany(kvp => kvp.Value.Select(entity => Tuple.Create(entity, kvp.Key)));
            // The lookup returns an empty sequence for entities with no temp ids, so unrelated
            // wrappers add nothing.
            var entityTempIdListLookup = tempIdEntityListPairs.ToLookup(tpl => tpl.Item1, tpl => tpl.Item2);
            
            // Validaation Step:  If the TempIds found are only in the set of entities passed, we're done. Return the TempId list.
            //                    If the TempIds found are found elsewhere, raise an exception that describes the error more 
            //                    accurately than the a symptom-like 'Insert Parent' before 'Child' error that would otherwise result.
            var entitiesForTempIds = entityWrappers.SelectMany(ew => entityTempIdListLookup[ew.Entity]);
            // Only temp ids touched by the entities being saved are checked and returned.
            var tempIds = entitiesForTempIds.Distinct().ToList();

            // Now we want to see if any of the entities found to reference the temp id's was found in the list of entitiess to save (entityWrappers)
            // If not, we have a problem.

            var entitiesInMgrForTempId = tempIds.SelectMany(tempId => tempIdEntityListMap[tempId]);
            // Any entity that shares one of those temp ids but is not in the save makes the save
            // fail, because its temp id could never be mapped.
            var entitiesNotPresent = entitiesInMgrForTempId.Except(entityWrappers.Select(ew => ew.Entity)).ToList();
            if (entitiesNotPresent.Any())
            {
                // Report the first missing entity in the exception.
                string message = String.Format(
                    "An entity or entities containing a referenced temporary Id is missing from the list of entities provided. " +
                        "Missing entities include: {0}.  See exception members for more details", EntityAspect.Wrap(entitiesNotPresent.First()).EntityKey);
                // Every missing entity goes into the exception, while the message names only the
                // first.
                throw new EntityManagerSaveException(message, null, entitiesNotPresent);
            }

            return tempIds;
        }
    }

    class NotificationCallbackManager : NotificationCallbackManagerBase
    {
        public NotificationCallbackManager(IEntityServerContract entityServer, string serviceUri, string serviceKey)
            : base(entityServer, serviceUri, serviceKey) { }

        protected override INotificationService GetNotificationServiceCore()
        {
            INotificationService val = null;
            // A remote server gets a WCF duplex proxy with this object as the callback. A local
            // server is cast directly and gets no Faulted handler.
            if (IsRemoteServer)
            {
                val = PushProxyFactory.GetProxy<INotificationService, INotificationServiceCallback>(
                    this.EntityServerUri, this.ServiceKey, this);
                ((System.ServiceModel.ICommunicationObject)val).Faulted += NotificationServiceProxy_Faulted;
            }
            else
            {
                val = EntityServer as INotificationService;
            }
            return val;
        }

        protected override void CloseChannelCore()
        {
            var commProxy = PushProxy as System.ServiceModel.ICommunicationObject;
            // A local server, or no proxy at all, leaves nothing to close.
            if (commProxy == null) return;
            // Can only close a channel if it was opened earlier.
            try
            {
                if (commProxy.State == System.ServiceModel.CommunicationState.Opened)
                {
                    // Close is attempted only when the channel is Opened. Any failure is swallowed
                    // so the handler is still detached and the proxy cleared.
                    commProxy.EndClose(commProxy.BeginClose(null, null));
                }
            }
            catch { }
            commProxy.Faulted -= NotificationServiceProxy_Faulted;
            PushProxy = null;
        }

        private void NotificationServiceProxy_Faulted(object sender, EventArgs e)
        {
            FensaFen.Core.TraceFns.WriteLine("Notification service proxy faulted");
            var commProxy = this.PushProxy as System.ServiceModel.ICommunicationObject;
            // We can only close the channel if it hasn't already been closed by the user, or
            // we'll get an exception.
            if (FensaFen.EntityModel.WcfExtensions.ProxyExtensionFns.AbortChannelIfNeeded(commProxy))
            {
                // The handler is detached and the proxy cleared only when the helper reports that
                // it handled the channel.
                commProxy.Faulted -= NotificationServiceProxy_Faulted;
                this.PushProxy = null;
            }
        }

    }
}
