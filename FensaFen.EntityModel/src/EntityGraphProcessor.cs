using System;
using System.Linq;
using System.Collections.Generic;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  internal class EntityGraphProcessor {

    /// <summary>
    /// Returns each matching aspect once, in no defined order; the entityState argument is a flag
    /// mask, so several states can be combined.
    /// </summary>
    public static IList<EntityAspect> FindEntityGraph(EntityManager entityManager, IEnumerable<EntityAspect> roots, IEnumerable<EntitySpan> spans, EntityState entityState) {
      // Argument checks
      ValidateInput(entityManager, roots, spans);

      var entityHashSet = BuildEntitySet(roots, spans, entityState);
    
      return entityHashSet.ToList();
    }

    private static void ValidateInput(EntityManager entityManager, IEnumerable<EntityAspect> roots, IEnumerable<EntitySpan> spans) {
      // First make sure all wrappers are bound to the same entityManager
      if (roots.Any(r => (r.InternalEntityManager != entityManager))) {
        throw new ArgumentException("This method only works with entities from this entity manager");
      }
      // Next make sure that all 'from' spans correspond to one of these roots
      spans.ForEach(s => {
        // Any span whose FromType matches no root throws before traversal begins, so no partial
        // result is ever built.
        if (!roots.Any(r => s.FromType.IsAssignableFrom(r.Entity.GetType()))) {
          throw new ArgumentException("The type in an EntitySpan does not have a matching type in one of the pEntityRoots.");
        }
      });
    }

    private static HashSet<EntityAspect> BuildEntitySet(IEnumerable<EntityAspect> rootWrappers, IEnumerable<EntitySpan> spans, EntityState entityState) {
      var entitySet = new HashSet<EntityAspect>();

      // walk over all roots and add each to the hashset
      foreach (var rootWrapper in rootWrappers) {
        // Roots outside the mask are left out of the result but are still used as starting points
        // for their spans.
        if ((rootWrapper.EntityState & entityState) > 0) {
          entitySet.Add(rootWrapper);
        }
        // Queue up each from span to process so that we make one list per span
        var spansToProcess = spans.Where(s => s.FromType.IsAssignableFrom(rootWrapper.Entity.GetType()));
        foreach (var span in spansToProcess) {
          AddRelatedToEntitySet(rootWrapper, span, entityState, entitySet);
        }
      }
      
      return entitySet;
    }

    private static void AddRelatedToEntitySet(EntityAspect rootWrapper, EntitySpan span, EntityState entityState, HashSet<EntityAspect> entitySet) {
      // will be guaranteed to not contain any deleted wrappers.
      var seedWrapperList = new List<EntityAspect> { rootWrapper };
      var includeDeleted = (entityState & EntityState.Deleted) > 0;
      // each span will have 1 or more relation links that form a path<br />
      // In each pass we need to first find all entities related to the previous groups of entities
      // and then of those entities, select only those that match our state mask and add them to our HashSet.
      foreach (var aLink in span.EntityRelationLinks) {
        // Each link replaces the frontier with every entity related to the current one. Entities
        // outside the mask stay in the frontier, so entities reached through them can still be
        // collected.
        seedWrapperList = seedWrapperList.SelectMany(e => e.FindRelatedWrappers(aLink, includeDeleted)).ToList();
        var matchingEntities = seedWrapperList.Where(e => (e.EntityState & entityState) > 0);
        matchingEntities.ForEach(e => entitySet.Add(e));
      }
    }

    
  }
}
