using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.EntityModel.Core;

namespace FensaFen.EntityModel.Extensions {
  /// <summary>
  /// Extensions for <see cref="EntityAspect"/>
  /// </summary>
  public static class EntityAspectExtensions {

    /// <summary>
    /// If this entity is connected to an entity manager, returns that <see cref="EntityManager" />; otherwise returns null.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <returns><see cref="EntityManager"/> or null.</returns>
    /// <remarks>
    /// An entity is connected to an entity if the entity was fetched by one of that manager's queries or 
    /// if the entity has been added explicitly via <see cref="AddToManager" /> or an associated method.
    /// </remarks>
    public static EntityManager GetEntityManager(this EntityAspect entity) {
      // Returns null for an entity that is not attached to any manager.
      return (entity.InternalEntityManager);
    }

    /// <summary>
    /// Returns the state of the entity.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <returns>"EntityState"</returns>
    public static EntityState GetEntityState(this EntityAspect entity) {
      return (entity.EntityState);
    }

    /// <summary>
    /// Returns the metadata for the entity.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <returns><see cref="EntityMetadata"/></returns>
    public static EntityMetadata GetEntityMetadata(this EntityAspect entity) {
      return entity.EntityMetadata;
    }

    /// <summary>
    /// Returns the entity group to which this entity belongs.
    /// </summary>
    /// <returns><see cref="EntityGroup"/></returns>
    /// <param name="entity">The entity</param>
    /// <remarks>
    /// EntityGroups are an internal feature of DevForce. Most applications do not need to access this property.
    /// </remarks>
    public static EntityGroup GetEntityGroup(this EntityAspect entity) {
      return entity.EntityGroup;
    }

    /// <summary>
    /// Returns a unique string identifying each <see cref="FensaFen.EntityModel.EntitySet" /> in an <see cref="FensaFen.EntityModel.EntityManager" />.
    /// </summary>
    /// <returns>string</returns>
    /// <param name="entity">The entity</param>
    /// <remarks>
    /// This method is sometimes used in conjunction with the <see cref="FensaFen.EntityModel.EntityAspect.EntityKey">EntityKey</see> method, 
    /// notably when attempting to restore pending changes or pending entities.
    /// </remarks>
    public static string GetEntitySetName(this EntityAspect entity) {
      return entity.EntitySetName;
    }

    /// <summary>
    /// Returns the entity's primary key.
    /// </summary>
    /// <returns><see cref="EntityKey" /></returns>
    /// <param name="entity">The entity</param>
    /// <remarks>
    /// This method is sometimes used in conjunction with the <see cref="FensaFen.EntityModel.EntityAspect.GetEntitySetName">GetEntitySetName</see> method, 
    /// notably when attempting to restore pending changes or pending entities.
    /// </remarks>
    public static EntityKey GetEntityKey(this EntityAspect entity) {
      return entity.EntityKey;
    }

    /// <summary>
    /// Marks this entity for deletion.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <remarks>
    /// The entity is not actually deleted until <see cref="FensaFen.EntityModel.EntityManager.SaveChanges()">EntityManager.SaveChanges</see> is called.
    /// </remarks>        
    public static void Delete(this EntityAspect entity) {
      // This resolves to the instance method Delete on EntityAspect, not to this extension,
      // because C# prefers instance members. So it does not recurse.
      entity.Delete();
    }

    /// <summary>
    /// Accepts all changes to this entity and sets this entity state to Detached.
    /// </summary>
    /// <param name="entity">The entity</param>
    public static void AcceptChanges(this EntityAspect entity) {
      // Calls the instance method, as Delete does. The extension only exposes it with the same
      // name.
      entity.AcceptChanges();
    }

    /// <summary>
    /// Rejects all changes to this entity.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <remarks>
    /// If the entity is modified this reverts the entity to the previous version. If the entity was marked for deletion, 
    /// this method reverts that state. If the entity was an added entity, it will be detached from its 
    /// <see cref="FensaFen.EntityModel.EntityManager">EntityManager</see> unless it is the 
    /// <see cref="FensaFen.EntityModel.EntityManager.DefaultManager">DefaultManager</see>.
    /// </remarks>
    public static void RejectChanges(this EntityAspect entity) {
      entity.RejectChanges();
    }

    /// <summary>
    /// Whether this entity is an entityNull object.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <returns>True = Is an entityNull, False = not.</returns>
    public static bool IsNullEntity(this EntityAspect entity) {
      return entity.IsNullEntity;
    }

    /// <summary>
    /// Whether this entity is a detached entity.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <returns>True = Is detached, False = not.</returns>
    /// <remarks>
    /// A detached entity has never been added or attached to an EntityManager or else has been removed from the cache either 
    /// explicitly via <see cref="EntityManager.RemoveEntity">EntityManager.RemoveEntity</see> or
    /// <see cref="EntityAspect.RemoveFromManager">EntityAspect.RemoveFromManager</see> or via hte
    /// fetching of another entity. 
    /// </remarks>
    /// <seealso cref="IsPendingEntity"/>
    /// <seealso cref="IsNullOrPendingEntity"/>
    public static bool IsPendingEntity(this EntityAspect entity) {
      return entity.IsPendingEntity;
    }

    /// <summary>
    /// Whether the entity is either an entityNull entity or a pending entity.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <returns>True, = Is either null or pending, False = not.</returns>
    /// <seealso cref="IsPendingEntity"/>        
    public static bool IsNullOrPendingEntity(this EntityAspect entity) {
      return entity.IsNullOrPendingEntity;
    }

    /// <summary>
    /// Adds an entity to its EntityManager and to the cache.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <remarks>
    /// This method will throw an <see cref="InvalidOperationException" /> if the entity is already in a cache.
    /// If the entity being added has a temporary id generator assigned to it then that entity will only be
    /// added if a valid temporary id assigner has been set via the <see cref="FensaFen.EntityModel.EntityManager.TempIdGenerator">EntityManager.TempIdGenerator</see> call.
    /// </remarks>
    public static void AddToManager(this EntityAspect entity) {
      // An entity with no manager is added to EntityManager.DefaultManager. Otherwise it is
      // re-attached as Added to the manager it already has.
      if (entity.InternalEntityManager == null) {
        // go to default manager if this is not attached to anything
        EntityManager.DefaultManager.AttachEntityAspect(entity, EntityState.Added);
      } else {
        entity.InternalEntityManager.AttachEntityAspect(entity, EntityState.Added);
      }
    }

    /// <summary>
    /// Removes this entity from its current EntityManager.
    /// </summary>
    /// <param name="entity">The entity</param>        
    /// <remarks>
    /// A Removed entity does not have its state changed, it simply resides outside the cache in a detached condition.
    /// <para>If you have cascade delete semantics set, all child entities (as defined by the conceptual model; 
    /// which is a combination of the back-end schema and the constraints defined in Entity Framework) will also
    /// be marked as Removed.</para>
    /// </remarks>
    public static void RemoveFromManager(this EntityAspect entity) {
      // Throws NullReferenceException when the entity has no manager, because
      // InternalEntityManager is used without a check.
      entity.InternalEntityManager.RemoveEntity(entity);
    }

    /// <summary>
    /// Removes this entity from its current EntityManager.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="clearQueryCache">Whether to also clear the manager's query cache.  Determines whether
    /// a requery will go to the server on the next fetch.</param>        
    /// <remarks>
    /// A Removed entity does not have its state changed, it simply resides outside the cache in a detached condition.
    /// <para>If you have cascade delete semantics set, all child entities (as defined by the conceptual model; 
    /// which is a combination of the back-end schema and the constraints defined in Entity Framework) will also
    /// be marked as Removed.</para> 
    /// </remarks>
    public static void RemoveFromManager(this EntityAspect entity, bool clearQueryCache) {
      // Has the same no-manager behaviour as the overload above. The flag is passed through to the
      // manager unchanged.
      entity.InternalEntityManager.RemoveEntity(entity, clearQueryCache);
    }

    /// <summary>
    /// Returns an entity that is related to the current entity by the specified relationship.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="relationLink">The relation link</param>
    /// <returns>The related entity</returns>
    /// <remarks>
    /// Appropriate for navigations that return a single entity.
    /// </remarks>
    public static object GetRelatedEntity(this EntityAspect entity, EntityRelationLink relationLink) {
      // A null strategy is passed on to With, which then applies its own handling for a missing
      // strategy.
      return GetRelatedEntity(entity, relationLink, null);
    }

    /// <summary>
    /// Returns an entity that is related to the current entity by the specified relationship.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="relationLink">The relation link</param>
    /// <param name="strategy">The query strategy</param>
    /// <returns>The related entity</returns>
    /// <remarks>
    /// Appropriate for navigations that return a single entity.
    /// </remarks>
    public static object GetRelatedEntity(this EntityAspect entity, EntityRelationLink relationLink, QueryStrategy strategy) {
      // The query runs against the entity's own manager, which may be null for a detached entity.
      var query = new EntityRelationQuery(entity, relationLink);
      // FirstOrNullEntity returns a null entity instead of null when nothing matches, so callers
      // should test IsNullEntity.
      return query.With(entity.InternalEntityManager, strategy).FirstOrNullEntity();
    }

    /// <summary>
    /// Returns an entity that is related to the current entity by the specified relationship.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="relationLink">The relation link</param>
    /// <returns>The related entity</returns>
    /// <remarks>
    /// Appropriate for navigations that return a single entity.
    /// </remarks>
    public static T GetRelatedEntity<T>(this EntityAspect entity, EntityRelationLink relationLink) where T : EntityAspect {
      return GetRelatedEntity<T>(entity, relationLink, null);
    }

    /// <summary>
    /// Returns an entity that is related to the current entity by the specified relationship.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="relationLink">The relation link</param>
    /// <param name="strategy">The query strategy</param>
    /// <returns>The related entity</returns>
    /// <remarks>
    /// Appropriate for navigations that return a single entity.
    /// </remarks>
    public static T GetRelatedEntity<T>(this EntityAspect entity, EntityRelationLink relationLink, QueryStrategy strategy) where T : EntityAspect {
      // The type is checked up front so that a mismatch fails with a clear ArgumentException
      // rather than an InvalidCastException at the cast below.
      if (!typeof(T).IsAssignableFrom(relationLink.ToRole.EntityType)) {
        throw new ArgumentException("relationLink.ToType does not match return type");
      }
      // The cast succeeds for matches and for null entities of the target type, since both are T
      // once the check above passes.
      return (T)GetRelatedEntity(entity, relationLink, strategy);
    }

    /// <summary>
    /// Returns the entities that are related to the current entity by the specified relationship.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="relationLink">The relation link</param>
    /// <returns>The related entities</returns>
    /// <remarks>
    /// Appropriate for navigations that return a collection of entities.
    /// </remarks>
    public static IEnumerable GetRelatedEntities(this EntityAspect entity, EntityRelationLink relationLink) {
      return GetRelatedEntities(entity, relationLink, null);
    }

    /// <summary>
    /// Returns the entities that are related to the current entity by the specified relationship.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="relationLink">The relation link</param>
    /// <param name="strategy">The query strategy</param>
    /// <returns>The related entities</returns>
    /// <remarks>
    /// Appropriate for navigations that return a collection of entities.
    /// </remarks>
    public static IEnumerable GetRelatedEntities(this EntityAspect entity, EntityRelationLink relationLink, QueryStrategy strategy) {
      var query = new EntityRelationQuery(entity, relationLink);
      // Execute runs the relation query through the entity's manager using the given strategy.
      return query.With(entity.InternalEntityManager, strategy).Execute();
    }

    /// <summary>
    /// Returns the entities that are related to the current entity by the specified relationship.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="relationLink">The relation link</param>
    /// <returns>The related entities</returns>
    /// <remarks>
    /// Appropriate for navigations that return a collection of entities.
    /// </remarks>
    public static IEnumerable<T> GetRelatedEntities<T>(this EntityAspect entity, EntityRelationLink relationLink) where T : EntityAspect {
      return GetRelatedEntities<T>(entity, relationLink, null);
    }

    /// <summary>
    /// Returns the entities that are related to the current entity by the specified relationship.
    /// </summary>
    /// <param name="entity">The entity</param>
    /// <param name="relationLink">The relation link</param>
    /// <param name="strategy">The query strategy</param>
    /// <returns>The related entities</returns>
    /// <remarks>
    /// Appropriate for navigations that return a collection of entities.
    /// </remarks>
    public static IEnumerable<T> GetRelatedEntities<T>(this EntityAspect entity, EntityRelationLink relationLink, QueryStrategy strategy) where T : EntityAspect {
      // Cast<T> is lazy, so a wrong element type only throws when the result is enumerated.
      return GetRelatedEntities(entity, relationLink, strategy).Cast<T>();
    }

  }
}
