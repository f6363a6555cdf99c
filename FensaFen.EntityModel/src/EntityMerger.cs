/*
 * Merges entities from an import or a server query result into the entity groups of a target
 * EntityManager, then walks their navigation properties so related entities are merged and wired
 * up too. Each source entity object maps to an InProcessInfo that records its merged target,
 * whether that target may be updated and which navigation paths were already handled. The map
 * entry is added before any navigation property is walked, so cycles and repeat visits stop at the
 * existing entry. Changed targets gather in ChangedAspects, and each target merged through the
 * core path is stamped with the merger's query id. Deleted entities in a server result take a
 * separate path that deletes the matching target and accepts its changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel
{
    internal class EntityMerger
    {
        /// <summary>
        /// Draws a fresh query id, so each merger created this way stamps its own id on the
        /// entities it merges.
        /// </summary>
        public EntityMerger(EntityManager manager, MergeStrategy mergeStategy, MergeType mergeType)
            : this(manager, mergeStategy, mergeType, Guid.NewGuid()) { }

        public EntityMerger(EntityManager manager, MergeStrategy mergeStategy, MergeType mergeType, Guid queryId)
        {
            EntityManager = manager;
            MergeStrategy = mergeStategy;
            MergeType = mergeType;
            CurrentQueryId = queryId;
            ChangedAspects = new List<EntityAspect>();
        }

        /// <summary>
        /// Entry point for a whole batch: it merges with no navigation context and returns the
        /// merger so callers can read ChangedAspects and MergedAspects.
        /// </summary>
        public static EntityMerger Merge(EntityManager targetManager,
          IEnumerable<IGrouping<Type, EntityAspect>> sourceEntityWrappersGroupedByType,
          MergeStrategy mergeStrategy, MergeType mergeType)
        {
            var merger = new EntityMerger(targetManager, mergeStrategy, mergeType);
            merger.Merge(sourceEntityWrappersGroupedByType, null);
            return merger;
        }

        public EntityManager EntityManager { get; private set; }
        public MergeStrategy MergeStrategy { get; private set; }
        public List<EntityAspect> ChangedAspects { get; private set; }

        public IEnumerable<EntityAspect> MergedAspects
        {
            // Built from the source-to-target map, so it lists only targets from the core merge
            // path; server-deleted entities are never put in the map and appear only in
            // ChangedAspects.
            get { return _sourceTargetEntityMap.Values.Select(v => v.TargetWrapper); }
        }
        
        public MergeType MergeType { get; private set; }
        public Guid CurrentQueryId { get; private set; }

        public void Merge(IEnumerable<IGrouping<Type, EntityAspect>> sourceEntityWrappersGroupedByType, NavigationContext context) {
            foreach (var grp in sourceEntityWrappersGroupedByType) {
                var entityType = grp.Key;
                var entityGroup = EntityManager.GetEntityGroup(entityType);
                // ToList forces the lazy Select in MergeEntities; without it no entity in the
                // group would be merged.
                MergeEntities(grp, entityGroup, context).ToList();
            }
        }

        // only called internally
        internal IEnumerable<EntityAspect> MergeEntities(IEnumerable<EntityAspect> sourceWrappers, EntityGroup targetEntityGroup, 
            NavigationContext context) {
           // Lazy: nothing is merged until the caller enumerates the result.
           return  sourceWrappers.Select(sourceWrapper =>
           MergeEntity(sourceWrapper, targetEntityGroup, context));
        }

        public EntityAspect MergeEntity(EntityAspect sourceWrapper, NavigationContext context) {
            // The target group is chosen from the source entity's runtime type.
            var targetEntityGroup = EntityManager.GetEntityGroup(sourceWrapper.Entity.GetType());
            return MergeEntity(sourceWrapper, targetEntityGroup, context);
        }

        public EntityAspect MergeEntity(EntityAspect sourceWrapper, EntityGroup targetEntityGroup, NavigationContext context) {
            // A deleted entity in a server result is not merged: the matching target, if any, is
            // deleted and its changes are accepted, and nothing is added to the map. When no
            // target exists the method returns null, which list merging skips.
            if (MergeType == MergeType.ResultFromServer && EntityStateFns.IsDeleted(sourceWrapper.EntityState)) {
                var targetWrapper = targetEntityGroup.FindEntityWrapper(sourceWrapper.EntityKey, true);
                if (targetWrapper != null) {
                    if (!EntityStateFns.IsDeleted(targetWrapper.EntityState)) {
                        targetWrapper.Delete();
                    }
                    targetWrapper.AcceptChanges();
                    targetWrapper.ClearReferenceManager();
                    ChangedAspects.Add(targetWrapper);
                }
                return targetWrapper;
            } else {
                // A source entity already merged in this run is not merged again; a non-null
                // context still lets further navigation paths be walked on the existing entry.
                var inProcessInfo = FindTargetInMap(sourceWrapper.Entity);
                if (inProcessInfo == null) {
                    inProcessInfo = MergeEntityCore(sourceWrapper, targetEntityGroup);
                    MergeEntityNavProperties(inProcessInfo, context);
                } else if (context != null) {
                    MergeEntityNavProperties(inProcessInfo, context);
                }
                return inProcessInfo.TargetWrapper;
            }
        }

        /// <summary>
        /// Imports or loads the source into the target group, records the outcome and registers the
        /// entry in the map before any navigation property is visited.
        /// </summary>
        private InProcessInfo MergeEntityCore(EntityAspect sourceWrapper, EntityGroup targetEntityGroup) {
            var inProcessInfo = new InProcessInfo(sourceWrapper);
            EntityAspect mergedEntity;
            bool aChangeOccurred;
            if (MergeType == MergeType.MergeFromImport) {
                mergedEntity = targetEntityGroup.ImportEntity(sourceWrapper, MergeStrategy, out aChangeOccurred);
            } else if (MergeType == MergeType.ResultFromServer) {
                mergedEntity = targetEntityGroup.LoadEntity(sourceWrapper, MergeStrategy, out aChangeOccurred);
            } else {
                throw new Exception("Unrecognized MergeType");
            }
            // References may be rewritten only when the merge changed the entity or the strategy
            // is OverwriteChanges; for example, a load that changes nothing under any other
            // strategy leaves the target's navigation references as they were.
            inProcessInfo.CanUpdateTarget = aChangeOccurred || MergeStrategy == MergeStrategy.OverwriteChanges;
            if (aChangeOccurred) {
                ChangedAspects.Add(mergedEntity);
            }
            mergedEntity.CurrentQueryId = CurrentQueryId;
            inProcessInfo.TargetWrapper = mergedEntity;
            // Dictionary.Add throws on a second entry for the same source object; callers check
            // FindTargetInMap before reaching this point.
            _sourceTargetEntityMap.Add(sourceWrapper.Entity, inProcessInfo);
            return inProcessInfo;
        }
        /// <summary>
        /// Keyed by the source entity object itself, so lookups use that type's equality.
        /// </summary>
        private readonly IDictionary<Object, InProcessInfo> _sourceTargetEntityMap = new Dictionary<Object, InProcessInfo>();

        /// <summary>
        /// Records processed paths so that a context whose names are all handled is skipped; with a
        /// null context the walk runs and nothing is recorded.
        /// </summary>
        private void MergeEntityNavProperties(InProcessInfo inProcessInfo, NavigationContext context) {
            // if every navProp path is in the PropertiesProccessed - return and do nothing
            if (context != null && context.PropertyNames.Except(inProcessInfo.NavigationPropertyNamesProcessed).Any() == false) return;

            MergeNavProperties(inProcessInfo, context);
            if (context != null) {
                inProcessInfo.NavigationPropertyNamesProcessed.AddRange(context.PropertyNames);
            }

        }


        /// <summary>
        /// Per-source merge state. The constructor saves the source's reference manager here and
        /// then clears it on the source, so navigation values are read from SourceReferenceManager
        /// from then on.
        /// </summary>
        public class InProcessInfo
        {
            public EntityAspect SourceWrapper;
            public EntityAspect TargetWrapper;
            public bool CanUpdateTarget;
            public EntityAspect.EntityReferenceManager SourceReferenceManager;
            public List<String> NavigationPropertyNamesProcessed = new List<string>();

            public InProcessInfo(EntityAspect sourceWrapper) {
                SourceWrapper = sourceWrapper;
                SourceReferenceManager = sourceWrapper.ReferenceManager;
                sourceWrapper.ClearReferenceManager();
            }
        }

        private void MergeNavProperties(InProcessInfo inProcessInfo, NavigationContext context) {

            var sourceWrapper = inProcessInfo.SourceWrapper;
            var targetWrapper = inProcessInfo.TargetWrapper;

            IEnumerable<string> navPropertyNames;
            // Server results walk only the paths named by the context, so a null context merges no
            // navigation properties; imports use the source's own loaded property names, copied
            // into a list.
            if (MergeType == MergeType.ResultFromServer) {
                if (context == null) return;
                navPropertyNames = context.PropertyNames;
            } else {
                if (sourceWrapper.LoadedNavigationPropertyNames == null) return;
                navPropertyNames = sourceWrapper.LoadedNavigationPropertyNames.ToList();
            }

            if (navPropertyNames == null || !navPropertyNames.Any()) return;

            var navProps = sourceWrapper.EntityGroup.EntityMetadata.NavigationProperties
                .Where(np => navPropertyNames.Contains(np.Name));
            foreach (var navProp in navProps) {
                var targetSref = targetWrapper.GetEntityReference(navProp.RelationLink);
                // Each child merge gets a context derived from this property name, or null when
                // there is none.
                var nextContext = (context == null) ? null : context.ReduceExcept(navProp.Name);
                if (targetSref.IsScalar) {
                    MergeScalarNavProp(inProcessInfo, navProp, targetSref, nextContext);
                } else {
                    MergeListNavProp(inProcessInfo, navProp, targetSref, nextContext);
                }
            }
        }

        private void MergeScalarNavProp(InProcessInfo inProcessInfo, NavigationEntityProperty navProp,
            EntityReferenceBase targetSref, NavigationContext context) {
            EntityAspect.EntityReferenceManager sourceReferenceManager = inProcessInfo.SourceReferenceManager;
            var sourceSref = sourceReferenceManager.Get(navProp.RelationLink);
            // In an import, an empty source reference clears the target reference. In a server
            // result it marks the target as loaded and, when the target may be updated, sets the
            // reference to null.
            if (sourceSref.IsEmpty && MergeType == MergeType.MergeFromImport) {
                targetSref.Clear();
                targetSref.FixupReferences();
                return;
            }
            // after this line - we now have at least a null sref result.
            targetSref.IsLoaded = true;

            EntityAspect relatedWrapper = null;
            if (!sourceSref.IsEmpty) {
                // The related entity is merged even when this target cannot be updated, so it
                // still lands in the target manager.
                relatedWrapper = FindOrMergeTarget(EntityAspect.Wrap(sourceSref.Value), navProp, context);
            }
            if (inProcessInfo.CanUpdateTarget) {
                var relatedEntity = (relatedWrapper == null) ? null : relatedWrapper.Entity;
                // Sets the target reference to the merged related entity, or to null when the
                // source reference was empty.
                targetSref.AddEntity(relatedEntity, true);
            }


        }
        private void MergeListNavProp(InProcessInfo inProcessInfo, NavigationEntityProperty navProp, EntityReferenceBase targetLref,
            NavigationContext context) {
            EntityAspect.EntityReferenceManager sourceReferenceManager = inProcessInfo.SourceReferenceManager;
            var sourceLref = sourceReferenceManager.Get(navProp.RelationLink);
            // Unlike the scalar case, an empty source list in an import leaves the target list
            // untouched.
            if (sourceLref.IsEmpty && MergeType == MergeType.MergeFromImport) {
                return;
            }
            // after this line we have at least an empty list.
            targetLref.IsLoaded = true;

            // The values are copied into a list before a loop whose steps can recurse into further
            // merges.
            var sourceRelatedWrappers = sourceLref.Values.Cast<Object>().ToList();
            foreach (var sourceRelatedWrapper in sourceRelatedWrappers) {
                var targetRelatedWrapper = FindOrMergeTarget(EntityAspect.Wrap(sourceRelatedWrapper), navProp, context);
                // A null target comes from a server-deleted entity with no match in the target
                // manager and is skipped.
                if (inProcessInfo.CanUpdateTarget && targetRelatedWrapper != null) {
                    targetLref.AddEntity(targetRelatedWrapper.Entity, true);
                }
            }
        }

        private EntityAspect FindOrMergeTarget(EntityAspect sourceWrapper, NavigationEntityProperty navProp,
            NavigationContext context) {
            // On a first visit the entity is merged with the reduced context; on a repeat visit
            // only further paths are walked, and only when a context is given.
            var inProcessInfo = FindTargetInMap(sourceWrapper.Entity);
            // may be more eager than we want to be here.
            if (context != null) {
                context = context.Reduce(navProp.Name);
            }
            if (inProcessInfo == null) {
                var targetWrapper = MergeEntity(sourceWrapper, context);
                return targetWrapper;
            }

            if (context != null) {
                MergeEntityNavProperties(inProcessInfo, context);
            }
            return inProcessInfo.TargetWrapper;

        }
        private InProcessInfo FindTargetInMap(Object sourceEntity) {
            InProcessInfo inProcessInfo;
            if (_sourceTargetEntityMap.TryGetValue(sourceEntity, out inProcessInfo)) {
                return inProcessInfo;
            }
            return null;
        }
    }
}
