using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// Custom <see cref="Collection{T}"/> implementation that holds a list of <see cref="EntityKey"/> references.
  /// This is used with the Query system as a convenient mechanism for requerying for entities correspondoing to those
  /// keys from the server.
  /// </summary>
  public class EntityKeyList : Collection<EntityKey>, IEnumerable<EntityKey>
  {
    /// <summary>
    /// Constructs a new EntityKeyList instance which will be used to hold <see cref="EntityKey"/>
    /// references corresponding to the specifed <see cref="EntityType"/>.
    /// </summary>
    /// <param name="entityType"></param>
    public EntityKeyList(Type entityType)
    {
      // Must not be null, because InsertItem and SetItem call IsAssignableFrom on it for every key
      // added.
      _entityType = entityType;
    }

    /// <summary>
    /// Constructs a new EntityKeyList instance which will be used to hold <see cref="EntityKey"/>
    /// references corresponding to the specifed <see cref="EntityType"/>, and adds each of the 
    /// specified items to the list.
    /// </summary>
    /// <param name="entityType"></param>
    /// <param name="keys"></param>
    public EntityKeyList(Type entityType, IEnumerable<EntityKey> keys)
    {
      _entityType = entityType;
      // Each key goes through Add and so through InsertItem. A key of an unrelated type throws
      // ArgumentException and construction fails.
      keys.ForEach(k => this.Add(k));
    }

    /// <summary>
    /// Constructs a new EntityKeyList instance with the same EntityType as the specified EntityKeyList
    /// and adds each of the items in the specified list to the new list.
    /// </summary>
    /// <param name="keys"></param>
    public EntityKeyList(EntityKeyList keys)
    {
      // keys must not be null. The new list gets the same EntityType, so every copied key passes
      // the type check.
      _entityType = keys.EntityType;
      keys.ForEach(k => Add(k));
    }

    /// <summary>
    /// The <see cref="Type"/> of each of the <see cref="EntityKey"/> values stored 
    /// in this collection.  Attempting to attempt to add a key
    /// of any other type will cause an <see cref="ArgumentException"/> to be thrown.
    /// </summary>
    public Type EntityType {
      get { return _entityType; }
    }

    /// <summary>
    /// Convenience method that converts this collection to an <see cref="EntityQuery"/> which can be
    /// used to requery for the entities corresponding to the keys stored in this list.
    /// </summary>
    /// <returns></returns>
    public EntityQuery ToQuery() {
      // Builds the query from a snapshot array of the current keys. Later changes to the list do
      // not affect it.
      return EntityQueryBuilder.BuildQuery(this.ToArray());
    }

    /// <summary>
    /// Convenience method that converts this collection to an <see cref="EntityKeyQuery"/> which can be
    /// used to requery for the entities corresponding to the keys stored in this list.
    /// </summary>
    /// <returns></returns>
    public EntityKeyQuery ToKeyQuery() {
      return new EntityKeyQuery(this);
    }

    /// <summary>
    /// Factory method that builds an EntityKeyList instance based upon the specified entity.
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static EntityKeyList FromEntity(Object entity) {
      // Uses the entity's runtime type, so the list accepts keys of that type and its subtypes.
      var ekList = new EntityKeyList(entity.GetType());
      ekList.Add(EntityAspect.Wrap(entity).EntityKey);
      return ekList;
    }

    /// <summary>
    /// Factory method that builds an EntityKeyList instance based upon the specified list of entities.
    /// </summary>
    /// <param name="entities"></param>
    /// <returns></returns>
    public static EntityKeyList FromEntities<T>(IEnumerable<T> entities) where T : class {
      // Uses typeof(T) rather than each entity's runtime type. Keys of derived entities still
      // pass, since the check is assignability.
      var entityType = typeof(T);
      // Select is lazy, so entities are wrapped only when the constructor enumerates them.
      var keys = entities.Select(e => EntityAspect.Wrap(e).EntityKey);
      return new EntityKeyList(entityType, keys);
    }

    /// <summary>
    /// Override used to ensure that all items added to the list have the same type as the EntityType for this
    /// collection.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="item"></param>
    protected override void InsertItem(int index, EntityKey item) {
      // The check is assignability, not equality. A list for Person accepts an Employee key if
      // Employee derives from Person, but a list for Employee rejects a Person key.
      if (!EntityType.IsAssignableFrom(item.EntityType))
        throw new ArgumentException("Invalid EntityType for this EntityKeyList");
      base.InsertItem(index, item);
    }

    /// <summary>
    /// Override used to ensure that all items added to the list have the same type as the EntityType for this
    /// collection.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="item"></param>
    protected override void SetItem(int index, EntityKey item) {
      // The same rule applies when an item is replaced through the indexer.
      if (!EntityType.IsAssignableFrom(item.EntityType))
        throw new ArgumentException("Invalid EntityType for this EntityKeyList");
      base.SetItem(index, item);
    }

    #region IEnumerable Members

    IEnumerator<EntityKey> IEnumerable<EntityKey>.GetEnumerator() {
      // Yields the keys in list order.
      foreach (var entityAspect in this) yield return entityAspect;
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return ((IEnumerable<EntityKey>) this).GetEnumerator();
    }
    #endregion

    private Type _entityType;
  }
}
