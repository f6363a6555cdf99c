using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Handles the merging of data between a source EntityManager and its underlying data cache
  /// and a target EntityManager and its underlying data cache.  This class handles <see cref="EntityManager.ResultMergeMode">query result </see> 
  /// and <see cref="ImportStrategy">import merging</see>.
  /// 
  /// This class is <b>NOT</b> thread safe and should not be used on the server as an EntityManager is not thread safe.
  /// </summary>
  class EntityMerger {

    /// <summary>
    /// Convenience definition - generates what the new Guid is beforehand.
    /// </summary>
    public EntityMerger(EntityManager manager, MergeStrategy mergeStategy, MergeType mergeType) : this(manager, mergeStategy, mergeType, Guid.NewGuid()) { }

    /// <summary>
    /// Defines merger with a EntityManager, MergeStrategy, MergeType, and QueryId
    /// </summary>
    /// <param name="manager"></param>
    /// <param name="mergeStategy"></param>
    /// <param name="mergeType"></param>
    /// <param name="queryId"></param>
    public EntityMerger(EntityManager manager, MergeStrategy mergeStategy, MergeType mergeType, Guid queryId) {
      EntityManager = manager;
      MergeStrategy = mergeStategy;
      MergeType = mergeType;
      CurrentQueryId = queryId;
      ChangedWrappers = new List<EntityWrapper>();
    }
  
    /// <summary>
    /// Merges a set of <see cref="EntityWrapper"/> objects from an external EntityManager into a target EntityManager.
    /// </summary>
    /// <param name="targetManager">EntityManager where entities are being merged into.</param>
    public static EntityMerger Merge(
        EntityManager targetManager, IEnumerable<IGrouping<Type, EntityWrapper>> sourceEntityWrappersGroupedByType,
        MergeStrategy mergeStrategy,
        MergeType mergeType
        ) {
      // Uses a fresh query id, so every entity merged by this call is stamped with an id no
      // earlier merge shares.
      var merger = new EntityMerger(targetManager, mergeStrategy, mergeType);
      // A null context means navigation properties are followed only for imports, from each source
      // wrapper's loaded navigation property names; query merges follow none.
      merger.Merge(sourceEntityWrappersGroupedByType, null);
      return merger;
    }

    /// <summary>
    /// Returns the EntityManager being updated by the merger.
    /// </summary>
    public EntityManager EntityManager { get; private set; }

    /// <summary>
    /// Returns the MergeStrategy that the EntityManager is to be updated with.
    /// </summary>
    public MergeStrategy MergeStrategy { get; private set; }

    /// <summary>
    /// Returns the List of EntityWrappers that have changed during the merge process.
    /// </summary>
    public List<EntityWrapper> ChangedWrappers { get; private set; }
    
    /// <summary>
    /// Returns the MergeType of the Merger. 
    /// </summary>
    public MergeType MergeType { get; private set; }

    /// <summary>
    /// Returns the ID of the Query causing the merge.
    /// </summary>
    public Guid CurrentQueryId { get; private set; }

    /// <summary>
    /// Merge the specified source EntityWrappers.  The will be merged into the EntityManger identified by TargetManager.
    /// </summary>
    public void Merge(IEnumerable<IGrouping<Type, EntityWrapper>> sourceEntityWrappersGroupedByType, NavigationContext context) {

      // Each group is merged into the entity group for its key type, so all wrappers in a group
      // must be of that type.
      foreach (var entityWrappersGroupedByType in sourceEntityWrappersGroupedByType) {

        EntityGroup entityGroup = EntityManager.GetEntityGroup(entityWrappersGroupedByType.Key);
        // Force execution of the lazy merge
        MergeEntities(entityWrappersGroupedByType, entityGroup, context).ToList();
      }
    }

    internal IEnumerable<EntityWrapper> MergeEntities(IEnumerable<EntityWrapper> sourceWrappers, EntityGroup targetEntityGroup, NavigationContext context) {
      // Select is lazy: nothing merges until the result is enumerated, and enumerating twice
      // reaches MergeEntity twice, where the second pass finds each entity already in the map.
      return sourceWrappers.Select(sourceWrapper=>MergeEntity(sourceWrapper, targetEntityGroup, context));
    }

    // Lazy lookup version
    public EntityWrapper MergeEntity(EntityWrapper sourceWrapper, NavigationContext context) {
      // Looks up the target group by the entity's runtime type, so a source wrapper with a null
      // Entity throws here.
      var entityGroup = EntityManager.GetEntityGroup(sourceWrapper.Entity.GetType());
      return MergeEntity(sourceWrapper, entityGroup, context);
      
    }
    public EntityWrapper MergeEntity(EntityWrapper sourceWrapper, EntityGroup targetEntityGroup, NavigationContext context) {

      // A deleted entity coming back from a query is removed from the target cache rather than
      // merged; the source wrapper is never added to the map and its navigation properties are
      // never followed.
      if ((MergeType == MergeType.MergeFromQuery) && sourceWrapper.EntityAspect.EntityState.IsDeleted()) {
        // If no matching entity is cached, nothing is done and null is returned to the caller.
        EntityWrapper result = targetEntityGroup.FindEntityWrapper(sourceWrapper.EntityKey, true);
        if (result != null) {
          // Delete is skipped when the entity is already deleted; AcceptChanges after it then
          // drops the pending delete.
          if (!result.EntityState.IsDeleted()) result.Delete();
          // We don't have to worry about disconnecting from the manager - done through the Entity Group graph.
          // Since query originated from the server we don't have to merge this back there
          // so is safe to just nuke the data on client.
          result.AcceptChanges();
          result.ClearReferenceManager();
          ChangedWrappers.Add(result);
        }
        return result;
      }

      // Has this entity already been merged?
      var inProcessInfo = FindTargetInMap(sourceWrapper.Entity);
      // The map makes each source entity merge at most once per merger, which stops cycles in the
      // object graph from recursing forever.
      if (inProcessInfo == null) {
        inProcessInfo = MergeEntityCore(sourceWrapper, targetEntityGroup);
        MergeEntityNavProperties(inProcessInfo, context);
        
      } else if (context != null) {//Entity has been merged, however navigation is called before merge completes
        MergeEntityNavProperties(inProcessInfo, context);
      }
      return inProcessInfo.TargetWrapper;
    }

    /// <summary>
    /// Merges properties and and entity keys 
    /// </summary>
    /// <param name="sourceWrapper"></param>
    /// <param name="targetEntityGroup"></param>
    private InProcessInfo MergeEntityCore(EntityWrapper sourceWrapper, EntityGroup targetEntityGroup) {
     
      // Constructing the info detaches the source wrapper from its reference manager; the manager
      // is kept on the info for later navigation merging.
      var inProcessInfo = new InProcessInfo(sourceWrapper);

      EntityWrapper targetWrapper;
      bool targetChanged;
      if (MergeType == MergeType.MergeFromImport) {
        targetWrapper = targetEntityGroup.ImportEntity(sourceWrapper, MergeStrategy, out targetChanged);
      } else if (MergeType == MergeType.MergeFromQuery) {
        targetWrapper = targetEntityGroup.LoadEntity(sourceWrapper, MergeStrategy, out targetChanged);
      } else {
        // Only import and query merges are handled; any other MergeType fails before anything is
        // added to the map.
        throw new Exception("Unrecognized MergeType");
      }

       // With OverwriteChanges, references may be rewritten even when the entity's own data was
       // left unchanged, e.g. a target with unchanged fields can still get new related entities.
       inProcessInfo.CanUpdateTarget = targetChanged || (MergeStrategy == MergeStrategy.OverwriteChanges);
      if (targetChanged) {
        ChangedWrappers.Add(targetWrapper);
      }

      // Added to fix issue where merged entities are range checked against the post-query executed filter
      targetWrapper.CurrentQueryId = CurrentQueryId;

      inProcessInfo.TargetWrapper = targetWrapper;
      // Dictionary.Add throws on a duplicate key, so MergeEntityCore must be reached only for
      // entities not already in the map.
      _sourceTargetEntityMap.Add(sourceWrapper.Entity, inProcessInfo);

      return inProcessInfo;
    }

    /// <summary>Merge navigation properties provided</summary>
    /// <param name="inProcessInfo"></param>
    /// <param name="context"></param>
    private void MergeEntityNavProperties(InProcessInfo inProcessInfo, NavigationContext context) {
      // Skips the merge when every requested name has been processed before, e.g. processed {A,B}
      // with requested {A} does nothing, but requested {A,C} merges again.
      if (context!=null && !context.PropertyNames.Except(inProcessInfo.NavigationPropertyNamesProcessed).Any()) return;
      MergeNavProperties(inProcessInfo, context);
      // Lazy calls (null context) are not recorded, so they never suppress a later explicit
      // request.
      if (context!=null) // Track non-lazy calls
        inProcessInfo.NavigationPropertyNamesProcessed.AddRange(context.PropertyNames);

    }

    private void MergeNavProperties(InProcessInfo inProcessInfo, NavigationContext context) {
      IEnumerable<string> navPropertyNames;
      var sourceWrapper = inProcessInfo.SourceWrapper;
      var targetWrapper = inProcessInfo.TargetWrapper;
      if (MergeType == MergeType.MergeFromQuery) {
        if (context == null) return; // Don't do lazy loads from the query (just too complicated to determine where to stop). 
        navPropertyNames = context.PropertyNames;
      } else {
        if (sourceWrapper.LoadedNavigationPropertyNames == null) return;
        // Copied to a list, likely so later changes to the wrapper's names do not alter this
        // iteration.
        navPropertyNames = sourceWrapper.LoadedNavigationPropertyNames.ToList();
      }
      if (navPropertyNames == null || !navPropertyNames.Any()) return;
      
     var np = sourceWrapper.EntityGroup.EntityMetadata.NavigationProperties.Where(
        (np1) => {
        // Names not matching any navigation property in the source metadata are ignored.
        return navPropertyNames.Contains(np1.Name);
      });
      foreach (var prop in np) {
        var targetSref = targetWrapper.GetEntityReference(prop.RelationLink);
        // The child context keeps only the branch for this property, so deeper paths follow only
        // what was requested under it.
        var navContext = context == null ? null : context.ReduceExcept((prop.Name));
        if (targetSref.IsScalar) {
          MergeScalarNavProp(inProcessInfo, prop, targetSref, navContext);
        } else {
          MergeListNavProp(inProcessInfo, prop, targetSref, navContext);
        }
      }
    }

    private void MergeScalarNavProp(InProcessInfo inProcessInfo, NavigationEntityProperty navProp, EntityReferenceBase targetSref, NavigationContext context) {
      // source ref...
      var sourceRm = inProcessInfo.SourceReferenceManager;
      var sourceSref = sourceRm.Get(navProp.RelationLink);
      // nestedQuery case - value returned is null, so the end result should be null.
      if (sourceSref.IsEmpty && MergeType == MergeType.MergeFromImport) {
        targetSref.Clear();
        targetSref.FixupReferences();
        return;
      }
      // Marked loaded even when the target is not updated, so later relation queries treat this
      // reference as already fetched.
      targetSref.IsLoaded = true;
      EntityWrapper sourceVal = null;
      if (!sourceSref.IsEmpty) {
        // Related entities are merged or reused regardless of CanUpdateTarget; that flag only
        // decides whether the link is written.
        sourceVal = FindOrMergeTarget(EntityWrapper.Wrap(sourceSref.Value), navProp, context);

      }
      if (inProcessInfo.CanUpdateTarget) {
        targetSref.AddEntity(sourceVal, true);
      }
    }

    private void MergeListNavProp(InProcessInfo inProcessInfo, NavigationEntityProperty navProp, EntityReferenceBase targetLref, NavigationContext context) {
      var sourceRm = inProcessInfo.SourceReferenceManager;
      var sourceLref = sourceRm.Get(navProp.RelationLink);
      // nestedQuery case - value returned is null - no fixup
      if (sourceLref.IsEmpty && MergeType == MergeType.MergeFromImport) {
        return;
      }
      targetLref.IsLoaded = true;
      EntityWrapper target;
      // Copied first because merging related entities can change the source collection during the
      // loop.
      var sourceEntities = sourceLref.Values.Cast<object>().ToList();
      foreach (var sourceEntity in sourceEntities) {
        target = FindOrMergeTarget(EntityWrapper.Wrap(sourceEntity), navProp, context);
        if (inProcessInfo.CanUpdateTarget) {
          targetLref.AddEntity(target, true);
        }

      }

    }

    private EntityWrapper FindOrMergeTarget(EntityWrapper sourceWrapper, NavigationEntityProperty navProp, NavigationContext context) {

      // check for cycle
      var inProcInfo = FindTargetInMap(sourceWrapper.Entity);

      // Steps the context down into this property before recursing, so the paths in it now start
      // below this property.
      if (context != null) context = context.Reduce(navProp.Name);
      if (inProcInfo == null) {
        // Merge full set of nav properties based on context parameter
        var target = MergeEntity(sourceWrapper, context);
        return target;
      }else {
        // Already merged: returns the existing target, merging only navigation properties the
        // reduced context newly asks for.
        if (context != null) MergeEntityNavProperties(inProcInfo, context);
        return inProcInfo.TargetWrapper;
      }
    }

    private InProcessInfo FindTargetInMap(object sourceEntity) {
      InProcessInfo target;
      if (_sourceTargetEntityMap.TryGetValue(sourceEntity, out target)) {
        return target;
      } else
        return null;
    }

    /// <summary>
    /// Keyed by the source entity object; the merge assumes each distinct source entity object is
    /// one entity.
    /// </summary>
    private Dictionary<object, InProcessInfo> _sourceTargetEntityMap = new Dictionary<object, InProcessInfo>();

    /// <summary>
    /// Per-entity merge state, kept for the life of the merger.
    /// </summary>
    public class InProcessInfo {

      public InProcessInfo(EntityWrapper sourceWrapper) {
        this.SourceWrapper = sourceWrapper;
        SourceReferenceManager = sourceWrapper.ReferenceManager;
        // So we detach original POCO entity from it's manager - don't want to pull in other entities during nav property reference processing.
        sourceWrapper.ClearReferenceManager();
      }
      public EntityWrapper SourceWrapper;
      public EntityWrapper TargetWrapper;
      public bool CanUpdateTarget = false;
      public EntityWrapper.EntityReferenceManager SourceReferenceManager;
      public List<String> NavigationPropertyNamesProcessed = new List<string>();

    }
  }
}
