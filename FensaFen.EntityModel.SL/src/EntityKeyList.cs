using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Collection of EntityKey instances
  /// </summary>
  public class EntityKeyList : System.Collections.ObjectModel.Collection<EntityKey>, IEnumerable<EntityKey>, IEnumerable {

    /// <summary>
    /// Constructs an empty instance of EntityKeyList for a particular type
    /// </summary>
    /// <param name="entityType"></param>
    public EntityKeyList(Type entityType) {
      // The list starts empty. Every key added or replaced later must have an EntityType
      // assignable to this type, so keys of subtypes are accepted.
      _entityType = entityType;
    }

    /// <summary>
    /// Constructs an EntityKeyList of the EntityKeys in some other enumeration
    /// </summary>
    /// <param name="entityType">Type to enforce on keys added to the list</param>
    /// <param name="keys">Keys to add to the list</param>
    public EntityKeyList(Type entityType, IEnumerable<EntityKey> keys) {
      _entityType = entityType;
      // Each key goes through Add and so through InsertItem's type check. A mismatched key throws
      // ArgumentException from the constructor.
      keys.ForEach(k => Add(k)); 
    }

    /// <summary>
    /// Constructs an EntityKeyList of the specified key instances (copies the list entries)
    /// </summary>
    /// <param name="keys">List of EntityKeys to initialize this list</param>
    public EntityKeyList(EntityKeyList keys) {
      // Copies the same EntityKey references and keeps the source list's EntityType.
      _entityType = keys.EntityType;
      keys.ForEach(k => Add(k));
    }

    /// <summary>
    /// Returns the type of entities that these keys represent
    /// </summary>
    public Type EntityType { 
      get { return _entityType; }
    } Type _entityType;

    /// <summary>
    /// Convert this key list into a query for the entities that the keys represent
    /// </summary>
    public EntityQuery ToQuery() {
      // ToArray passes the keys to the builder in list order.
      return EntityQueryBuilder.BuildQuery(this.ToArray());
    }

    /// <summary>
    /// Convert this key list into a queryable key list which allows non-entity keys to
    /// be included in the query
    /// </summary>
    /// <returns></returns>
    public EntityKeyQuery ToKeyQuery() {
      return new EntityKeyQuery(this);
    }

    /// <summary>
    /// Convert an entity to a 1-key EntityKeyList
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static EntityKeyList FromEntity(object entity) {
      // Uses the entity's runtime type, so the list accepts only that type and its subtypes.
      return new EntityKeyList(entity.GetType()) { EntityWrapper.Wrap(entity).EntityKey };
    }

    /// <summary>
    /// Convert a list of entities into a key list containing those entities
    /// </summary>
    public static EntityKeyList FromEntities<T>(IEnumerable<T> entities) where T : class {
      // Uses T rather than each entity's runtime type, so mixed subtypes of T fit in one list. An
      // empty sequence gives an empty list.
      return new EntityKeyList(typeof(T), entities.Select(e => EntityWrapper.Wrap(e).EntityKey));
    }

    /// <summary>
    /// Insert the specified item in the list after first checking that the item's type
    /// matches the expected type for this list
    /// </summary>
    /// <param name="index"></param>
    /// <param name="item"></param>
    protected override void InsertItem(int index, EntityKey item) {
      // The check runs on Add and Insert alike, since Collection routes both through InsertItem.
      if (!this.EntityType.IsAssignableFrom(item.EntityType)) {
          throw new ArgumentException("Invalid EntityType for this EntityKeyList");
      }
      base.InsertItem(index, item);
    }

    /// <summary>
    /// Set the specified item in the list after first checking that the item's type
    /// matches the expected type for this list
    /// </summary>
    /// <param name="index"></param>
    /// <param name="item"></param>
    protected override void SetItem(int index, EntityKey item) {
      if (!this.EntityType.IsAssignableFrom(item.EntityType)) {
        throw new ArgumentException("Invalid EntityType for this EntityKeyList");
      }
      base.SetItem(index, item);
    }

    IEnumerator<EntityKey> IEnumerable<EntityKey>.GetEnumerator() {
      foreach (EntityKey key in this) {
        yield return key;
      }
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return ((IEnumerable<EntityKey>)this).GetEnumerator();
    }

  }
}
