using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
using FensaFen.Linq;
using FensaFen.EntityModel;
using FensaFen.EntityModel.Extensions;

namespace FensaFen.EntityModel.Extensions {
  /// <summary>
  /// Provides convenience extensions for EntityWrappers.
  /// </summary>
  public static class EntityWrapperExtensions {

    /// <summary>
    ///  Returns the EntityManager that contains the EntityWrapper.
    /// </summary>
    /// <returns> 
    /// The <see cref="EntityManager"/>.
    /// </returns>
    public static EntityManager GetEntityManager(this EntityWrapper entity) {
      // Thin forwarder to the wrapper's own member; no null check, so calling it on a null wrapper
      // throws NullReferenceException rather than returning null.
      return entity.EntityManager;
    }

    /// <summary>
    /// Returns the EntityState of the EntityWrapper.
    /// </summary>
    /// <returns> 
    ///  An <see cref="EntityState"/> value.
    /// </returns>
    public static EntityState GetEntityState(this EntityWrapper entity) {
      // Reads the wrapper's state directly; the extension adds nothing beyond a method-call form
      // usable where a delegate or method group is wanted.
      return entity.EntityState;
    }

    /// <summary>
    /// Returns the EntityMetadata instance for the EntityWrapper.
    /// </summary>
    /// <returns> 
    /// The <see cref="EntityMetadata"/>.
    /// </returns>
    public static EntityMetadata GetEntityMetadata(this EntityWrapper entity) {
      return entity.EntityMetadata;
    }

    /// <summary>
    /// Returns the EntityGroup to which this EntityWrapper belongs.
    /// </summary>
    /// <returns> 
    ///  The <see cref="EntityGroup"/>.
    /// </returns>
    public static EntityGroup GetEntityGroup(this EntityWrapper entity) {
      return entity.EntityGroup;
    }

    /// <summary>
    /// Returns the EntitySetName for this EntityWrapper.
    /// </summary>
    /// <returns> 
    ///  A <see cref="System.String"/>.
    /// </returns>
    public static string GetEntitySetName(this EntityWrapper entity) {
      return entity.EntitySetName;
    }

    /// <summary>
    /// Retrieves the EntityKey for the EntityWrapper
    /// </summary>
    /// <returns> 
    /// The <see cref="EntityKey"/>
    /// </returns>
    public static EntityKey GetEntityKey(this EntityWrapper entity) {
      // Returns the key as held by the wrapper; whether it is temporary or permanent depends on
      // the wrapper, not on this call.
      return entity.EntityKey;
    }

    /// <summary>
    /// Sets the EntityState of the EntityWrapper to Deleted.
    /// </summary>
    public static void Delete(this EntityWrapper entity) {
      // Resolves to the wrapper's instance Delete, because instance methods win over extension
      // methods in C# overload resolution, so this does not recurse.
      entity.Delete();
    }

    /// <summary>
    /// Sets the EntityState of the EntityWrapper to Unchanged.
    /// </summary>
    public static void AcceptChanges(this EntityWrapper entity) {
      // Same as Delete: the instance member is chosen over this extension, so there is no
      // self-recursion.
      entity.AcceptChanges();
    }

    /// <summary>
    /// "Rolls back" any changes to the EntityWrapper since the last time AcceptChanges was called. This includes the EntityState property.
    /// </summary>
    public static void RejectChanges(this EntityWrapper entity) {
      // Forwards to the instance RejectChanges; the instance member takes precedence over the
      // extension.
      entity.RejectChanges();
    }

    /// <summary>
    /// Returns whether or not the EntityWrapper is a Null Entity.
    /// </summary>
    /// <returns> 
    ///  A bool value indicating if the entity is a null entity.
    /// </returns>
    public static bool IsNullEntity(this EntityWrapper entity) {
      return entity.IsNullEntity;
    }

    /// <summary>
    /// Returns whether or not the EntityWrapper is a Pending Entity.
    /// </summary>
    /// <returns> 
    ///  A bool value indicating if the entity is a pending entity.
    /// </returns>
    public static bool IsPendingEntity(this EntityWrapper entity) {
      return entity.IsPendingEntity;
    }

    /// <summary>
    /// Returns whether or not the EntityWrapper is a Null Entity or Pending Entity.
    /// </summary>
    /// <returns> 
    ///  A bool value indicating if the entity is a null or pending entity.
    /// </returns>
    public static bool IsNullOrPendingEntity(this EntityWrapper entity) {
      // Single check combining the null and pending cases, for callers that must treat both as "no
      // real entity yet".
      return entity.IsNullOrPendingEntity;
    }

    /// <summary>
    /// Adds the EntityWrapper to the same EntityManager that has its EntityGroup, or if it doesn't have an EntityGroup yet, to the default EntityManager. If the EntityWrapper is a NullEntity, this method does nothing.
    /// </summary>
    public static void AddToManager(this EntityWrapper entity) {
      // With no manager attached yet, the wrapper goes to the process-wide default manager;
      // otherwise it stays with the manager it already reports.
      if (entity.EntityManager == null) {
        EntityManager.DefaultManager.AddEntityWrapper(entity);
      } else {
        entity.EntityManager.AddEntityWrapper(entity);
      }
    }

    /// <summary>
    /// Removes the EntityWrapper from its EntityGroup and its associated EntityManager. If the EntityWrapper's EntityState was Deleted when it was removed, this method sets it to Detached.
    /// </summary>
    public static void RemoveFromManager(this EntityWrapper entity) {
      // Requires a current manager: if the wrapper is already detached, EntityManager is null and
      // this throws NullReferenceException. Null leaves the cache-clearing choice to RemoveEntity.
      entity.EntityManager.RemoveEntity(entity, null);
    }

    /// <summary>
    /// Removes the EntityWrapper from its EntityGroup and its associated EntityManager. If the EntityWrapper's EntityState was Deleted when it was removed, this method sets it to Detached.
    /// </summary>
    public static void RemoveFromManager(this EntityWrapper entity, bool clearQueryCache) {
      // Same precondition as the overload above; here the caller decides whether the query cache
      // is cleared.
      entity.EntityManager.RemoveEntity(entity, clearQueryCache);
    }

    /// <summary>
    ///  Retrieves the related entity target for the specified EntityRelationLink.
    /// </summary>
    /// <param name="relationLink"> 
    ///  The link from this entity to the target.
    /// </param>
    /// <returns> 
    ///  The related entity.
    /// </returns>
    public static Object GetRelatedEntity(this EntityWrapper entity, EntityRelationLink relationLink) {
      // A null strategy is passed on, so the query's own default strategy handling applies.
      return entity.GetRelatedEntity(relationLink, null);
    }

    /// <summary>
    ///  Retrieves the related entity target for the specified EntityRelationLink, using the
    ///  specified QueryStrategy, which determines, to the extent possible, the source used for
    ///  the entity, freshness of data, and whether the query may be inverted.
    /// </summary>
    /// <param name="relationLink"> 
    ///  The link from this entity to the target.
    /// </param>
    /// <param name="strategy">
    ///  The QueryStrategy to be used for this query.
    /// </param>
    /// <remarks>
    ///  Note that if the strategy is null, the behavior is identical to the version of
    ///  GetRelatedEntity that has no strategy specified.
    /// </remarks>
    /// <returns> 
    ///  The related entity.
    /// </returns>
    public static Object GetRelatedEntity(this EntityWrapper entity, EntityRelationLink relationLink, QueryStrategy strategy) {
      // Builds a navigation query from this entity along the link, then runs it in this entity's
      // own manager.
      var query = new EntityRelationQuery(entity, relationLink);
      // FirstOrNullEntity means a missing target comes back as a null entity rather than as null,
      // so callers can test IsNullEntity instead of checking for null.
      return query.With(entity.EntityManager, strategy).FirstOrNullEntity();
    }

    /// <summary>
    ///  Retrieves the related entity target for the specified EntityRelationLink, and optional
    ///  strategy, returning the result cast as the specified type.
    /// </summary>
    /// <param name="relationLink"> 
    ///  The link from this entity to the target.
    /// </param>
    /// <returns> 
    ///  The related entity.
    /// </returns>
    public static T GetRelatedEntity<T>(this EntityWrapper entity, EntityRelationLink relationLink) where T : EntityWrapper {
      return entity.GetRelatedEntity<T>(relationLink, null);
    }

    /// <summary>
    ///  Retrieves the related entity target for the specified EntityRelationLink, and optional
    ///  strategy, returning the result cast as the specified type.
    /// </summary>
    /// <param name="relationLink"> 
    ///  The link from this entity to the target.
    /// </param>
    /// <param name="strategy">
    ///  The QueryStrategy to be used for this query.
    /// </param>
    /// <remarks>
    ///  Note that if the strategy is null, the behavior is identical to the version of
    ///  GetRelatedEntity that has no strategy specified.
    ///  This method throws an ArgumentException if the specified type is not assignable from the
    ///  EntityWrapper type.
    /// </remarks>
    /// <returns> 
    ///  The related entity.
    /// </returns>
    public static T GetRelatedEntity<T>(this EntityWrapper entity, EntityRelationLink relationLink, QueryStrategy strategy) where T : EntityWrapper {
      // Checked against the link's target role type before any query runs, so a mismatched T fails
      // fast with ArgumentException instead of an InvalidCastException after fetching. Example:
      // asking for a subtype of the role type fails here, since the base is not assignable to it.
      if (!typeof(T).IsAssignableFrom(relationLink.ToRole.EntityType)) {
        throw new ArgumentException("relationLink.ToType does not match return type");
      } else {
        // The cast also succeeds for a null entity, which is produced as an instance of the target
        // type.
        return (T)entity.GetRelatedEntity(relationLink, strategy);
      }
    }

    /// <summary>
    ///  Retrieves the related entity targets for the specified EntityRelationLink.
    /// </summary>
    /// <param name="relationLink"> 
    ///  The link from this entity to the target.
    /// </param>
    /// <returns> 
    ///  The related entities as instances of EntityWrapper.
    /// </returns>
    public static System.Collections.IEnumerable GetRelatedEntities(this EntityWrapper entity, EntityRelationLink relationLink) {
      return entity.GetRelatedEntities(relationLink, null);
    }

    /// <summary>
    ///  Retrieves the related entity targets for the specified EntityRelationLink, using the
    ///  specified QueryStrategy, which determines, to the extent possible, the source used for
    ///  the entity, freshness of data, and whether the query may be inverted.
    /// </summary>
    /// <param name="relationLink"> 
    ///  The link from this entity to the target.
    /// </param>
    /// <param name="strategy">
    ///  The QueryStrategy to be used for this query.
    /// </param>
    /// <remarks>
    ///  Note that if the strategy is null, the behavior is identical to the version of
    ///  GetRelatedEntities that has no strategy specified.
    /// </remarks>
    /// <returns> 
    ///  The related entities.
    /// </returns>
    public static System.Collections.IEnumerable GetRelatedEntities(this EntityWrapper entity, EntityRelationLink relationLink, QueryStrategy strategy) {
      var query = new EntityRelationQuery(entity, relationLink);
      // Execute returns the results of the relation query; with no related rows the sequence is
      // empty, not null.
      return query.With(entity.EntityManager, strategy).Execute();
    }

    /// <summary>
    ///  Retrieves the related entity targets for the specified EntityRelationLink, returning the
    ///  result cast as an IEnumerable of the specified type.
    /// </summary>
    /// <param name="relationLink"> 
    ///  The link from this entity to the target.
    /// </param>
    /// <returns> 
    ///  The related entities.
    /// </returns>
    public static System.Collections.Generic.IEnumerable<T> GetRelatedEntities<T>(this EntityWrapper entity, EntityRelationLink relationLink) where T : EntityWrapper {
      return entity.GetRelatedEntities<T>(relationLink, null);
    }

    /// <summary>
    ///  Retrieves the related entity targets for the specified EntityRelationLink, using the
    ///  specified QueryStrategy, which determines, to the extent possible, the source used for
    ///  the entity, freshness of data, and whether the query may be inverted, returning the
    ///  result cast as an IEnumerable of the specified type.
    /// </summary>
    /// <param name="relationLink"> 
    ///  The link from this entity to the target.
    /// </param>
    /// <param name="strategy">
    ///  The QueryStrategy to be used for this query.
    /// </param>
    /// <remarks>
    ///  Note that if the strategy is null, the behavior is identical to the version of
    ///  GetRelatedEntities that has no strategy specified.
    ///  This method throws an ArgumentException if the specified type is not assignable from the
    ///  EntityWrapper type.
    /// </remarks>
    /// <returns> 
    ///  The related entities.
    /// </returns>
    public static System.Collections.Generic.IEnumerable<T> GetRelatedEntities<T>(this EntityWrapper entity, EntityRelationLink relationLink, QueryStrategy strategy) where T : EntityWrapper {
      // Cast<T> is lazy, so an element that is not a T only throws when the sequence is
      // enumerated; unlike the single-entity overload, no type check is made up front.
      return (System.Collections.Generic.IEnumerable<T>)entity.GetRelatedEntities(relationLink, strategy).Cast<T>();
    }

  }
}
