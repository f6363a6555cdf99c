using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// An <see cref="IEntityQuery" /> that represents a query to be executed
  /// either in a cache or on a data source with a set of related <see cref="EntityKey" />s. 
  /// </summary>
  public class EntityKeyQuery : IUntypedEntityQuery, IEntityQuery, ICloneable, ISupportsQueryCache {
    /// <summary>
    /// Each constructor and the Keys setter wrap the given keys in a new EntityKeyList.
    /// </summary>
    private EntityKeyList _keys;
    /// <summary>
    /// Constructs an <see cref="EntityKeyQuery" />.
    /// </summary>
    /// <param name="key">An <see cref="EntityKey" /> that specifies this query.</param>
    public EntityKeyQuery(EntityKey key) {
      // The list is typed by the key's own EntityType, which then becomes QueryableType and
      // ElementType.
      _keys = new EntityKeyList(key.EntityType);
      _keys.Add(key);
    }

    /// <summary>
    /// Constructs an <see cref="EntityKeyQuery" />.
    /// </summary>
    /// <param name="keys">An <see cref="EntityKeyList" /> containing the keys this query represents.</param> 
    public EntityKeyQuery(EntityKeyList keys) {
      _keys = new EntityKeyList(keys);
    }

    /// <summary>
    /// Constructs an <see cref="EntityKeyQuery" />.
    /// </summary>
    /// <param name="entityType">The type of the <see cref="Entity" />s this query represents</param>
    /// <param name="keys">An <see cref="EntityKeyList" /> containing the keys this query represents.</param> 
    public EntityKeyQuery(Type entityType, IEnumerable<EntityKey> keys) {
      _keys = new EntityKeyList(entityType, keys);
    }

    #region ICloneable Members
    /// <summary>
    /// Implements the <see cref="ICloneable" /> method of the same name
    /// </summary>
    /// <returns>The resulting <see cref="Object" /></returns>
    public object Clone() {
      // Keys pass through the constructor, so the clone gets its own EntityKeyList. Manager,
      // strategy, timeout and Tag are carried over.
      var result = new EntityKeyQuery(Keys) { EntityManager = EntityManager, QueryStrategy = QueryStrategy, CommandTimeout = CommandTimeout, Tag = Tag };
      return result;
    }
    #endregion

    /// <summary>
    /// The collection of <see cref="EntityKey" />s represented by this query.
    /// </summary>
    public EntityKeyList Keys { get { return _keys; } protected set { _keys = new EntityKeyList(value); } }

    /// <summary>
    /// IEnumerable Execute
    /// </summary>
    /// <returns></returns>
    public IEnumerable<object> Execute() {
      return EntityQueryExtensions.Execute(this).Cast<object>();
    }

    #region IEntityQuery Members

    /// <summary>
    /// Type of the query. For an <see cref="EntityKeyQuery" /> this is the <c>Type</c> of 
    /// one of the <see cref="EntityKey" />s that comprise the query.
    /// </summary> 
    public Type QueryableType { get { return Keys.EntityType; } }
    /// <summary>
    /// Element type of the query. Always returns the <c>Type</c> of the <see cref="EntityKey"/>s
    /// specified in this query.
    /// </summary>
    public Type ElementType { get { return Keys.EntityType; } }
    /// <summary>
    /// QueryStrategy property.
    /// </summary>
    public virtual QueryStrategy QueryStrategy { get; set; }
    /// <summary>
    /// Specifies the EntityManager used to execute this query
    /// </summary>
    public virtual EntityManager EntityManager { get; set; }
    /// <summary>
    /// CommandTimeout property.
    /// </summary>
    public int CommandTimeout { get; set; }
    /// <summary>
    /// Tag property.
    /// </summary>
    public object Tag { get; set; }
    /// <summary>
    /// Implements the <see cref="IEntityQuery" /> interface method of the same name.
    /// </summary>
    /// <param name="entityManager">The <see cref="EntityManager"/> that owns this query.</param>
    /// <returns>The <see cref="IEntityFinder"/></returns>
    public IEntityFinder CreateFinder(EntityManager entityManager) {
      // The finder constructor throws for types that cannot be queried by key unless QueryStrategy
      // is CacheOnly.
      return new EntityKeyFinder(entityManager, this);
    }
    #endregion

    #region ISupportsQueryCache Members
    /// <summary>
    /// Whether this query is already in the specified <see cref="QueryCache"/>
    /// </summary>
    /// <param name="queryCache"></param>
    /// <returns></returns>
    public bool InQueryCache(QueryCache queryCache) {
      // This query is only in the query cache, if all of the component keys are.
      return Keys.All(k => queryCache.Contains(k));
    }

    /// <summary>
    /// Add this query the specified <see cref="QueryCache"/>.
    /// </summary>
    public void AddToQueryCache(QueryCache queryCache) {
      // Keys are cached one by one, so a later query with a subset of these keys counts as cached.
      // A query with no keys always counts as cached, because All is true on an empty set.
      Keys.ForEach(k => queryCache.Add(k));
    }
    #endregion
  }
}
