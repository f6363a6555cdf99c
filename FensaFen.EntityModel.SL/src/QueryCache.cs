using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A cache of recently executed queries. 
  /// </summary>
  /// <remarks>
  /// Note that we also keep track of which "entityType" queries have been run
  /// so that we can avoid rerunning a query if given the same entityTypeName.
  /// </remarks>
  public class QueryCache {

    /// <summary>
    /// Determines whether the query cache contains the query
    /// with the specified EntityKey
    /// </summary>
    /// <param name="entityKey">Entity key of query.</param>
    /// <returns>
    /// 	<c>true</c> if [contains] [the specified entity key]; otherwise, <c>false</c>.
    /// </returns>
    public bool Contains(EntityKey entityKey) {
      // A cached run for the whole entity type covers every key of that type, so the type is
      // checked before the individual key.
      if (_existingQueryMap.Contains(entityKey.EntityType)) return true;
      return _existingQueryMap.Contains(entityKey);
    }

    /// <summary>
    /// Determines whether the query cache contains a query equivalent 
    /// to the specified query.
    /// </summary>
    /// <param name="query">Query to check.</param>
    /// <returns>
    /// 	<c>true</c> if [contains] [the specified query]; otherwise, <c>false</c>.
    /// </returns>
    public bool Contains(IEntityQuery query) {
      // Queries that do not implement ISupportsQueryCache are never reported as cached.
      var supportsQueryCache = query as ISupportsQueryCache;
      return supportsQueryCache != null && (supportsQueryCache.InQueryCache(this));
    }

    /// <summary>
    /// Determines whether the query cache contains the specified object.
    /// </summary>
    /// <param name="obj">The object to check.</param>
    /// <returns>
    /// 	<c>true</c> if [contains] [the specified obj]; otherwise, <c>false</c>.
    /// </returns>
    public bool ContainsRaw(object obj) {
      return _existingQueryMap.Contains(obj);
    }

    /// <summary>
    /// Adds the specified entity type to the query cache.
    /// </summary>
    /// <param name="entityType">Type of entity to add.</param>
    public void Add(System.Type entityType) {
      // The map stores the time of the most recent add; adding an existing key only refreshes that
      // time.
      _existingQueryMap[entityType] = System.DateTime.Now;
    }

    /// <summary>
    /// Adds the specified entity key to the query cache.
    /// </summary>
    /// <param name="entityKey">Entity key to add.</param>
    public void Add(EntityKey entityKey) {
      _existingQueryMap[entityKey] = System.DateTime.Now;
    }

    /// <summary>
    /// Adds the specified entity keys to the query caches.
    /// </summary>
    /// <param name="keys">Entity keys to add.</param>
    public void Add(IEnumerable<EntityKey> keys) {
      foreach (var key in keys) {
        Add(key);
      }
    }

    /// <summary>
    /// Adds the specified query to the query cache.
    /// </summary>
    /// <param name="query">Query to add.</param>
    public void Add(IEntityQuery query) {
      // Queries without ISupportsQueryCache are silently ignored, matching Contains, which reports
      // them as absent.
      var supportsQueryCache = query as ISupportsQueryCache;
      if (supportsQueryCache != null)
        supportsQueryCache.AddToQueryCache(this);
    }

    /// <summary>
    /// Adds the specified object to the query cache.
    /// </summary>
    /// <param name="obj">The object to add.</param>
    public void AddRaw(object obj) {
      // Types, entity keys and raw objects share one map, so lookups depend on each key's own
      // Equals and GetHashCode.
      _existingQueryMap[obj] = System.DateTime.Now;
    }

    /// <summary>
    /// Removes the specified entity type from the query cache.
    /// </summary>
    /// <param name="entityType">Type of entity to remove.</param>
    public void Remove(System.Type entityType) {
      _existingQueryMap.Remove(entityType);
    }

    /// <summary>
    /// Removes a list of entity keys from the query cache.
    /// </summary>
    /// <param name="ekList">The list of entity keys to remove.</param>
    public void Remove(EntityKeyList ekList) {
      foreach (var key in ekList) {
        Remove(key);
      }
    }

    /// <summary>
    /// Removes the specified entity key from the query cache.
    /// </summary>
    /// <param name="entityKey">Entity key to remove.</param>
    public void Remove(EntityKey entityKey) {
      _existingQueryMap.Remove(entityKey);
    }

    /// <summary>
    /// Clears the query cache.
    /// </summary>
    public void Clear() {
      _existingQueryMap.Clear();
    }

    /// <summary>
    /// A list of all keys in the query cache.
    /// </summary>
    public ICollection Keys {
      get {
        return _existingQueryMap.Keys;
      }
    }

    /// <summary>
    /// Keyed by object so that Types, EntityKeys and raw objects can live side by side.
    /// </summary>
    IDictionary _existingQueryMap = new Dictionary<object, System.DateTime>();
  }
}
