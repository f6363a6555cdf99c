using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event args for PendingEntityWrapper.PendingEntityResolved event.
  /// </summary>
  public class PendingEntityResolvedEventArgs : EventArgs {

    /// <summary>
    /// Creates a new instance for the resolved entity.
    /// </summary>
    public PendingEntityResolvedEventArgs(Object entity) {
      // May hold a null entity when the pending reference resolved to nothing; it is never null
      // from Update, which substitutes a null entity first.
      ResolvedEntity = entity;
    }

    /// <summary>
    /// Returns the result of the Reify call. Either an entity or a NullEntity.
    /// </summary>
    public Object ResolvedEntity { get; private set; }
  }

  /// <summary>
  /// Event args for RelatedEntityList.PendingEntityListResolved event.
  /// </summary>
  public class PendingEntityListResolvedEventArgs<T> : EventArgs where T : class {

    /// <summary>
    /// Creates a new instance for the resolved entities.
    /// </summary>
    public PendingEntityListResolvedEventArgs(RelatedEntityList<T> resolvedEntities) {
      // Passed null from PendingEntityMap.Update when the source resolved to a null entity.
      this.ResolvedEntities = resolvedEntities;
    }

    /// <summary>
    /// Returns the result of the Reify call. Either an empty list or a list containing entities.
    /// </summary>
    public RelatedEntityList<T> ResolvedEntities { get; private set; }

  }

  /// <summary>
  /// Entity to hold state for a pending entity.
  /// </summary>
  internal class PendingEntityMap {

    /// <summary>
    /// One record per unresolved navigation: the source entity, the link followed, the strategy
    /// used, and exactly one of a pending entity or a pending list.
    /// </summary>
    internal class PendingEntityItem {
      public PendingEntityItem(EntityWrapper fromEntity, EntityRelationLink link, EntityReferenceStrategy strategy, Object pendingObject) {
        FromEntity = fromEntity;
        Link = link;
        Strategy = strategy;
        // Anything that is not a related-entity list is cast to EntityWrapper; any other object
        // type throws InvalidCastException here.
        if (pendingObject is IInternalRelatedEntityList) {
          PendingEntityList = (IInternalRelatedEntityList)pendingObject;
        } else {
          PendingEntity = (EntityWrapper)pendingObject;
        }
      }

      public EntityWrapper FromEntity { get; set; }
      public EntityRelationLink Link { get; set; }
      public EntityReferenceStrategy Strategy { get; set; }
      public EntityWrapper PendingEntity { get; set; }
      public IInternalRelatedEntityList PendingEntityList { get; set; }
    }

    /// <summary>
    /// Looked up by linear scan; duplicates are allowed and only the first match is returned by the
    /// Find methods.
    /// </summary>
    List<PendingEntityItem> _pendingItems = new List<PendingEntityItem>();

    public PendingEntityMap() {

    }

    public void Add(EntityWrapper fromEntity, EntityRelationLink link, EntityReferenceStrategy strategy, Object pendingEntity) {
      var item = new PendingEntityItem(fromEntity, link, strategy, pendingEntity);
      _pendingItems.Add(item);
    }

    /// <param name="realWrapper">Can be null if pending entity was removed</param>
    public void Update(EntityWrapper pendingWrapper, EntityWrapper realWrapper) {

      if (realWrapper == null) {
        // A removed pending entity resolves to the null entity of its own type, so the rest of the
        // method never handles a null realWrapper.
        realWrapper = EntityWrapper.Wrap(pendingWrapper.EntityManager.GetNullEntity(pendingWrapper.Entity.GetType()));
      }

      var pendingItem = FindByPendingEntity(pendingWrapper);
      if (pendingItem != null) {
        // Removed before raising the resolved event, so handlers that query the map no longer see
        // this item.
        _pendingItems.Remove(pendingItem);
      }

      // Cleared before the event so handlers see the wrapper as no longer pending.
      pendingWrapper.IsPendingEntity = false;

      pendingWrapper.OnPendingEntityResolved(realWrapper);

      // ToList snapshots the items first; the recursive Update in the null branch removes entries
      // from _pendingItems, which would break a live enumeration.
      var items = FindByFromEntity(pendingWrapper).ToList();

      // A real entity adopts pending navigations hanging off the placeholder and refetches them
      // with their original strategies.
      if (!realWrapper.IsNullEntity) {
        items.ForEach(pi => {
          pi.FromEntity = realWrapper;
          realWrapper.GetEntityReference(pi.Link).GetEntities(pi.Strategy);
        });
      } else {
        items.ForEach((pi) => {
          // if .PendingEntity is null then this is a RelatedEntityList of items.
          if (pi.PendingEntity != null) {
            // for entity references we simply update the from entity to reference a null entity.
            this.Update(pi.PendingEntity, null);
          } else {
            // for related entity list we remove all the pending items in the list.
            pi.PendingEntityList.OnPendingEntityListResolved(null);     
          }

        });
      }

      // force a refresh of the underlying reference
      if (pendingItem != null) {
        var propName = pendingItem.FromEntity.GetEntityReference(pendingItem.Link).PropertyName;
        // Skipped when no item was found for the wrapper.
        pendingItem.FromEntity.OnPropertyChanged(new PropertyChangedEventArgs(propName));
      }
    }

    public IEnumerable<PendingEntityItem> FindByFromEntity(EntityWrapper fromEntity) {
      // Matches by reference equality on the source entity.
      return _pendingItems.Where(pi => pi.FromEntity == fromEntity);
    }

    public PendingEntityItem FindByLink(EntityWrapper fromEntity, EntityRelationLink link) {
      return _pendingItems.Where(pi => pi.FromEntity == fromEntity && pi.Link == link).FirstOrDefault();
    }

    public Boolean Remove(PendingEntityItem item) {
      return _pendingItems.Remove(item);
    }

    public PendingEntityItem FindByPendingEntity(EntityWrapper pendingEntity) {
      // Returns the first item whose single pending entity is this wrapper; list items always have
      // PendingEntity null, so they never match.
      return _pendingItems.Where(pi => pi.PendingEntity == pendingEntity).FirstOrDefault();
    }
  }
}
