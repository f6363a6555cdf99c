using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel.Extensions {
  /// <summary>
  /// Static entity aspect extension methods.
  /// </summary>
  public static class EntityAspectExtensions {

    /// <summary>
    /// Returns the <see cref="EntityManager"/> containing the supplied entity.
    /// </summary>
    /// <param name="entity">Specifies the entity to use to query itself for the <see cref="EntityManager"/>.</param>
    /// <returns/>
    public static EntityManager GetEntityManager(this EntityAspect entity) {
      // Null when the entity is not attached to any manager.
      return entity.InternalEntityManager;
    }

    /// <summary>
    /// Returns the current <see cref="EntityState"/> of the specified entity.
    /// </summary>
    /// <param name="entity">The entity to return the state of.</param>
    /// <returns/>
    public static EntityState GetEntityState(this EntityAspect entity) {
      return entity.EntityState;
    }

    /// <summary>
    /// Returns the <see cref="EntityMetadata"/> for the supplied entity.
    /// </summary>
    /// <param name="entity">The entity to return the metadata of.</param>
    /// <returns/>
    public static EntityMetadata GetEntityMetadata(this EntityAspect entity) {
      return entity.EntityMetadata;
    }

    /// <summary>
    /// Returns the <see cref="EntityGroup"/> associated with the supplied entity.
    /// </summary>
    /// <param name="entity">The entity to return the group of.</param>
    /// <returns/>
    public static EntityGroup GetEntityGroup(this EntityAspect entity) {
      return entity.EntityGroup;
    }

    /// <summary>
    /// Returns the name of the supplied entity's <see cref="EntitySet"/>.
    /// </summary>
    /// <param name="entity">The entity to use to retrieve the <see cref="EntitySet"/> name.</param>
    /// <returns/>
    public static string GetEntitySetName(this EntityAspect entity) {
      return entity.EntitySetName;
    }

    /// <summary>
    /// Returns a unique key to identify the entity.
    /// </summary>
    /// <param name="entity">The entity to retrieve the key of.</param>
    /// <returns/>
    public static EntityKey GetEntityKey(this EntityAspect entity) {
      return entity.EntityKey;
    }

    /// <summary>
    /// Marks a <see cref="EntityTracking.Enabled"/> entity for deletion.
    /// </summary>
    /// <param name="entity">The entity to mark for deletion.</param>
    public static void Delete(this EntityAspect entity) {
      entity.Delete();
    }

    /// <summary>
    /// Accepts the changes made to an entity since the last time <see cref="AcceptChanges(EntityAspect)"/> was called.
    /// </summary>
    /// <param name="entity">The entity to accept changes for.</param>
    public static void AcceptChanges(this EntityAspect entity) {
      entity.AcceptChanges();
    }

    /// <summary>
    /// Reverses the effects of any changes on an entity since the last time <see cref="AcceptChanges(EntityAspect)"/> was called.
    /// </summary>
    /// <param name="entity">The entity to reject changes for.</param>
    public static void RejectChanges(this EntityAspect entity) {
      entity.RejectChanges();
    }

    /// <summary>
    /// Returns whether the entity is a NullEntity.
    /// </summary>
    /// <param name="entity">The entity to interrogate.</param>
    /// <returns/>
    public static bool IsNullEntity(this EntityAspect entity) {
      return entity.IsNullEntity;
    }

    /// <summary>
    /// Returns whether the entity is pending resolution from the server.
    /// </summary>
    /// <param name="entity">The entity to interrogate.</param>
    /// <returns/>
    public static bool IsPendingEntity(this EntityAspect entity) {
      return entity.IsPendingEntity;
    }

    /// <summary>
    /// Returns whether the entity is null or pending.
    /// </summary>
    /// <param name="entity">The entity to interrogate.</param>
    /// <returns/>
    public static bool IsNullOrPendingEntity(this EntityAspect entity) {
      return entity.IsNullOrPendingEntity;
    }

    /// <summary>
    /// Adds the entity as added to its EntityManager, or to the default EntityManager if it has none.
    /// </summary>
    /// <param name="entity">The entity to add to the manager.</param>
    public static void AddToManager(this EntityAspect entity) {
      if (entity.InternalEntityManager == null) {
        // A detached entity goes to the default manager; an attached one is re-attached to its own
        // manager, in both cases in the Added state.
        EntityManager.DefaultManager.AttachEntityAspect(entity, EntityState.Added);
      } else {
        entity.InternalEntityManager.AttachEntityAspect(entity, EntityState.Added);
      }
    }

    /// <summary>
    /// Removes the supplied entity from its EntityManager.
    /// </summary>
    /// <remarks>This method will clear the <see cref="QueryCache"/> by default, this may cause problems in certain instances.
    /// Should this occur the alternate overload can be used which allows the <see cref="QueryCache"/> to be optionally 
    /// left in tact. Use with caution as invalid Cache results may occur if <see cref="QueryCache"/> parameter is false.</remarks>
    /// <param name="entity">The entity to remove.</param>
    public static void RemoveFromManager(this EntityAspect entity) {
      // Throws NullReferenceException when the entity has no manager.
      entity.InternalEntityManager.RemoveEntity(entity);
    }

    /// <summary>
    /// Removes the supplied entity from its EntityManager.
    /// </summary>
    /// <remarks>This method will optionally clear the <see cref="QueryCache"/> depending on the boolean
    /// parameter. Removing from the cache can cause issues in certain instances, should this occur
    /// left the <see cref="QueryCache"/> tag. Please use with caution as invalid Cache results may occur
    /// if <see cref="QueryCache"/> flag is false before removing the entity.</remarks>
    /// <param name="entity">The entity to remove.</param>
    /// <param name="clearQueryCache">Clears the <see cref="QueryCache"/> directly after removal of entity.</param>
    public static void RemoveFromManager(this EntityAspect entity, bool clearQueryCache) {
      // Throws NullReferenceException when the entity has no manager.
      entity.InternalEntityManager.RemoveEntity(entity, clearQueryCache);
    }

    #region GetRelatedEntity Helpers

    /// <summary>
    /// Retrieves the related entity using the specified <see cref="EntityRelationLink"/>.
    /// </summary>
    /// <param name="entity">The entity to retrieve the related entity for.</param>
    /// <param name="relationLink">The link to use to retrieve the related entity.</param>
    /// <returns/>
    public static object GetRelatedEntity(this EntityAspect entity, EntityRelationLink relationLink) {
      // The null strategy is cast to pick this typed overload; null lets the query use its default
      // behaviour.
      return GetRelatedEntity(entity, relationLink, (QueryStrategy)null);
    }

    /// <summary>
    /// Retrieves the related entity using the specified <see cref="EntityRelationLink"/>.
    /// </summary>
    /// <param name="entity">The entity to retrieve the related entity for.</param>
    /// <param name="relationLink">The link to use to retrieve the related entity.</param>
    /// <param name="strategy">Specifies how the query should behave should it be executed.</param>
    /// <returns/>
    public static object GetRelatedEntity(this EntityAspect entity, EntityRelationLink relationLink, QueryStrategy strategy) {
      var query = new EntityRelationQuery(entity, relationLink);
      // Runs against the entity's own manager. When nothing matches, a null entity is returned
      // rather than null.
      return query.With(entity.InternalEntityManager, strategy).FirstOrNullEntity();
    }

    /// <summary>
    /// Retrieves the related entity using the specified <see cref="EntityRelationLink"/>.
    /// </summary>
    /// <typeparam name="T">The entity type to find the related entity of.</typeparam>
    /// <param name="entity">The entity to retrieve the related entity for.</param>
    /// <param name="relationLink">The link to use to retrieve the related entitiy.</param>
    /// <returns/>
    public static T GetRelatedEntity<T>(this EntityAspect entity, EntityRelationLink relationLink) where T : EntityAspect {
      return GetRelatedEntity<T>(entity, relationLink, (QueryStrategy)null);
    }

    /// <summary>
    /// Retrieves the related entity using the specified <see cref="EntityRelationLink"/>.
    /// </summary>
    /// <typeparam name="T">The entity type to find the related entity of.</typeparam>
    /// <param name="entity">The entity to retrieve the related entity for.</param>
    /// <param name="relationLink">The link to use to retrieve the related entitiy.</param>
    /// <param name="strategy">Specifies how the query should behave should it be executed.</param>
    /// <returns/>
    public static T GetRelatedEntity<T>(this EntityAspect entity, EntityRelationLink relationLink, QueryStrategy strategy) where T : EntityAspect {
      // The requested type is checked against the link's target role before querying, so a
      // mismatch fails early with ArgumentException instead of an invalid cast.
      if (!typeof(T).IsAssignableFrom(relationLink.ToRole.EntityType))
        throw new System.ArgumentException("relationLink.ToType does not match return type");
      return (T)GetRelatedEntity(entity, relationLink, strategy);
    }

    #endregion

    #region GetRelatedEntities Helpers

    /// <summary>
    /// Retrieves the related entities using the supplied <see cref="EntityRelationLink"/>.
    /// </summary>
    /// <param name="entity">The entity to find the related entities of.</param>
    /// <param name="relationLink">The link to use to retrieve thre related entities.</param>
    /// <returns/>
    public static IEnumerable GetRelatedEntities(this EntityAspect entity, EntityRelationLink relationLink) {
      return GetRelatedEntities(entity, relationLink, (QueryStrategy)null);
    }

    /// <summary>
    /// Retrieves the related entities using the supplied <see cref="EntityRelationLink"/>.
    /// </summary>
    /// <param name="entity">The entity to find the related entities of.</param>
    /// <param name="relationLink">The link to use to retrieve thre related entities.</param>
    /// <param name="strategy">Specifies how the query should behave should it be executed.</param>
    /// <returns/>
    public static IEnumerable GetRelatedEntities(this EntityAspect entity, EntityRelationLink relationLink, QueryStrategy strategy) {
      var query = new EntityRelationQuery(entity, relationLink);
      // The query runs through Execute, which queries the entity's own manager with the given
      // strategy.
      return query.With(entity.InternalEntityManager, strategy).Execute();
    }

    /// <summary>
    /// Retrieves the related entities using the supplied <see cref="EntityRelationLink"/>.
    /// </summary>
    /// <typeparam name="T">The entity type to specify what the list should contain.</typeparam>
    /// <param name="entity">The entity to find the related entities of.</param>
    /// <param name="relationLink">The link to use to retrieve thre related entities.</param>
    /// <returns/>
    public static IEnumerable<T> GetRelatedEntities<T>(this EntityAspect entity, EntityRelationLink relationLink) where T : EntityAspect {
      return GetRelatedEntities<T>(entity, relationLink, (QueryStrategy)null);
    }

    /// <summary>
    /// Retrieves the related entities using the supplied <see cref="EntityRelationLink"/>.
    /// </summary>
    /// <typeparam name="T">The entity type to specify what the list should contain.</typeparam>
    /// <param name="entity">The entity to find the related entities of.</param>
    /// <param name="relationLink">The link to use to retrieve thre related entities.</param>
    /// <param name="strategy">Specifies how the query should behave should it be executed.</param>
    /// <returns/>
    public static IEnumerable<T> GetRelatedEntities<T>(this EntityAspect entity, EntityRelationLink relationLink, QueryStrategy strategy) where T : EntityAspect {
      // Cast throws InvalidCastException during enumeration when an element is not a T; the link
      // target is not checked first here.
      return GetRelatedEntities(entity, relationLink, strategy).Cast<T>();
    }
    #endregion
  }
}
