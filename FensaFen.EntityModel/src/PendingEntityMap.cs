using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Maintains a tracking list of the pending entities and their
  /// associated "from" entities.
  /// </summary>
  internal class PendingEntityMap {
    /// <summary>
    /// Type to hold the item information that is stored in the map
    /// </summary>
    internal class PendingEntityItem {
      /// <summary>
      /// PendingEntityItem constructor
      /// </summary>
      /// <param name="fromWrapper">Related entity's wrapper</param>
      /// <param name="link">Relation link for for the related entites</param>
      /// <param name="strategy">How to load the related entites</param>
      /// <param name="pendingObject">
      /// The object we are waiting for.  This may be a pending entity.
      /// </param>
      public PendingEntityItem(EntityAspect fromWrapper,
        EntityRelationLink link, EntityReferenceStrategy strategy,
        object pendingObject) {
        // An item tracks either a pending single entity or a pending list, never both; the other
        // of the two stays null.
        FromWrapper = fromWrapper;
        Link = link;
        Strategy = strategy;
        // Anything that is not a related-entity list is treated as a single entity and wrapped, so
        // a list of another type would be wrapped as an entity.
        var entityList = pendingObject as IInternalRelatedEntityList;
        if (entityList != null) {
          PendingEntityList = entityList;
        } else {
          PendingWrapper = EntityAspect.Wrap(pendingObject);
        }
      }

      /// <summary>
      /// The wrapper for the related entities.
      /// </summary>
      public EntityAspect FromWrapper { get; set; }

      /// <summary>
      /// The link for the related entites
      /// </summary>
      public EntityRelationLink Link { get; set; }

      /// <summary>
      /// The strategy used to load the related entities.
      /// </summary>
      public EntityReferenceStrategy Strategy { get; set; }

      /// <summary>
      /// The pending wrapper that we are waiting for to be resolved.
      /// </summary>
      public EntityAspect PendingWrapper { get; set; }

      ///<summary>
      /// The <see cref="RelatedEntityList{T}"/> that we are waiting for.
      ///</summary>
      public IInternalRelatedEntityList PendingEntityList { get; set; }
    }

    /// <summary>
    /// A plain list searched linearly; lookups cost time in proportion to the number of pending
    /// items, and the same pair may be added twice.
    /// </summary>
    private List<PendingEntityItem> _pendingItems = new List<PendingEntityItem>();

    /// <summary>
    /// Add item to bookkeeping. The _fromWrapper wants to be updated
    /// when the _pendingObject resolves. 
    /// </summary>
    public void Add(EntityAspect fromWrapper, EntityRelationLink link,
      EntityReferenceStrategy strategy, object pendingEntity) {

      // Duplicates are not rejected; the Find methods return only the first match, so a second
      // item for the same pending entity stays until a later Update.
      var item = new PendingEntityItem(fromWrapper, link, strategy, pendingEntity);
      _pendingItems.Add(item);
    }

    /// <summary>
    /// Update the prevously added pendingEntity item because it has been resolved to
    /// a real entity, or null entity.
    /// </summary>
    /// <param name="pendingWrapper">The wrapper of the pending entity.</param>
    /// <param name="realWrapper"> The resolved entity.  May be null.</param>
    public void Update(EntityAspect pendingWrapper, EntityAspect realWrapper) {
      if (realWrapper == null) {
        // A missing result becomes the manager's null entity for the pending entity's type, so the
        // code below never handles a null wrapper.
        realWrapper = EntityAspect.Wrap(pendingWrapper.InternalEntityManager.GetNullEntity(pendingWrapper.Entity.GetType()));
      }

      // When we find the pendingItem that was added with _pendingEntity we need to
      // remove that item and update the the _fromWrapper accordingly. 
      PendingEntityItem pendingItem = FindByPendingEntity(pendingWrapper);
      // The item is removed before owners are notified so that recursive Update calls further down
      // cannot find and process it again.
      if (pendingItem != null) _pendingItems.Remove(pendingItem);

      // The flag is cleared before raising the resolved event so handlers already see the wrapper
      // as no longer pending.
      pendingWrapper.IsPendingEntity = false;
      pendingWrapper.OnPendingEntityResolved(realWrapper);

      // Items whose owner was the pending entity itself are chains waiting behind it; they must be
      // redirected or resolved in turn.
      List<PendingEntityItem> relatedItems = FindByFromEntity(pendingWrapper);
      if (!realWrapper.IsNullEntity) {
        relatedItems.ForEach(pi => {
          // now that pending entity is resolved we need to update the related ref with
          // it real value. The related entities ref pointes to the pending entity
          // wrapper.
          pi.FromWrapper = realWrapper;
          // Repointing the owner to the real wrapper and asking its reference to load again
          // replaces the fetch that could not run against a placeholder.
          realWrapper.GetEntityReference(pi.Link).GetEntities(pi.Strategy);
        });

      } else {
        relatedItems.ForEach(pi => {
          if (pi.PendingWrapper != null) {
            // A null owner means nothing it pointed to can load, so each pending child is resolved
            // to its null entity, recursing down the chain.
            Update(pi.PendingWrapper, null);
          } else {
            // Passing null tells a waiting list there is nothing to load for it.
            pi.PendingEntityList.OnPendingEntityListResolved(null);
          }
        });
      }

      if (pendingItem != null) {
        // The owner raises a change notification for the navigation property so bound views reread
        // it after resolution, whether real or null.
        string propertyName = pendingItem.FromWrapper.GetEntityReference(pendingItem.Link).PropertyName;
        pendingItem.FromWrapper.FirePropertyChanged(new PropertyChangedEventArgs(propertyName));
      }
    }


    /// <summary>
    /// Search for a set of pending items based on Related entities wrapper.
    /// </summary>
    public List<PendingEntityItem> FindByFromEntity(EntityAspect fromWrapper) {
      // Matching is by reference, so a wrapper that was replaced is not found.
      return _pendingItems.Where(pi => pi.FromWrapper == fromWrapper).ToList();
    }

    /// <summary>
    /// Search for a pending item based on the related entities wrapper and the relation link.
    /// </summary>
    public PendingEntityItem FindByLink(EntityAspect fromWrapper, EntityRelationLink link) {
      // Returns the first item for the owner and link, or null when none exists.
      return _pendingItems
        .Where(pi => pi.FromWrapper == fromWrapper && pi.Link == link)
        .FirstOrDefault();
    }

    /// <summary>
    /// Returns false when the item is not tracked.
    /// </summary>
    public bool Remove(PendingEntityItem item) {
      return _pendingItems.Remove(item);
    }

    /// <summary>
    /// Search for a pending item based on the un-resolved entites wrapper.
    /// </summary>
    public PendingEntityItem FindByPendingEntity(EntityAspect pendingWrapper) {
      // Items that track a pending list have a null PendingWrapper, so a null argument would match
      // them.
      return _pendingItems.Where(pi => pi.PendingWrapper == pendingWrapper).FirstOrDefault();
    }
  }

}
