using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using FensaFen.Core;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// Maintains a mapping of all EntityQueries and EntityKeys previously requeried in
  /// the corresponding EntityManager.
  /// </summary>
  /// <remarks>
  /// Is a helper class toto maintain a mapping of all EntityQueries and EntityKeys previously 
  /// requeried in the corresponding EntityManager. This enables and optimization of the query
  /// processing, and the query can have a QueryStrategy the EntityManager only uses the query if
  /// it has not been excuted before.
  /// </remarks>
  public class QueryCache
  {
    #region IsQueried, Add, Remove, Clear, Count

    #region Contains and ContainsRaw

    /// <summary>
    /// Determines if a previous query included a previous query of of the specified Type or EntityKey.
    /// </summary>
    /// <remarks>
    /// The existance of the EntityKey in the cache implies that an Entity with the key specified was
    /// was queried in the past, and exists in the EntityManager.
    /// </remarks>
    /// <param name="entityKey">EntityKey to be test existance of.</param>
    /// <returns>A bool, true if of type EntityType has been queried in this EntityManager.</returns>
    public bool Contains(EntityKey entityKey) {
      // A cached Type covers every key of exactly that type. After Add(typeof(Order)), any Order
      // key is reported as contained even if it was never added. A key whose type only derives
      // from a cached type is not covered.
      if (_existingQueryMap.Contains(entityKey.EntityType))
        return true;
      return (_existingQueryMap.Contains(entityKey));
    }

    /// <summary>
    /// Determines if the specified query is held in the query cache.
    /// </summary>
    /// <param name="query">Query to test existance of.</param>
    /// <returns>A bool, true if the query has been queried in this EntityManager.</returns>
    public bool Contains(IEntityQuery query) {
      var qof = query as ISupportsQueryCache;
      // Queries that do not implement ISupportsQueryCache are never reported as cached. The others
      // decide for themselves against this cache.
      return qof != null && qof.InQueryCache(this);
    }

    /// <summary>
    /// For internal use only.
    /// </summary>
    public bool ContainsRaw(object obj) {
      // Looks up any object by its own equality. It matches entries added through AddRaw or the
      // typed Add methods.
      return _existingQueryMap.Contains(obj);
    }
    #endregion

    #region Add

    /// <summary>
    /// Adds the specified Type to the existing query cache.
    /// </summary>
    /// <param name="entityType"></param>
    public void Add(Type entityType) {
      // Adding again overwrites the timestamp with the current local time, so a duplicate never
      // throws.
      _existingQueryMap[entityType] = DateTime.Now;
    }

    /// <summary>
    /// Adds the specified EntityKey to the existing cache.
    /// </summary>
    /// <param name="entityKey"></param>
    public void Add(EntityKey entityKey) {
      _existingQueryMap[entityKey] = DateTime.Now;
    }

    /// <summary>
    /// Adds the specified EntityKey list to the existing cache.
    /// </summary>
    /// <param name="keys"></param>
    public void Add(IEnumerable<EntityKey> keys) {
      // keys must not be null. Duplicates only refresh their timestamps.
      foreach (var entityKey in keys) Add(entityKey);
    }

    /// <summary>
    /// Given an EntityQuery adds it to the query cache.
    /// </summary>
    /// <remarks>
    /// Depending on the type of Query being passed in the various QueryCache.Add methods 
    /// </remarks>
    /// <param name="query"></param>
    public void Add(IEntityQuery query) {
      var qof = query as ISupportsQueryCache;
      // Queries that do not implement ISupportsQueryCache are ignored without error.
      if (qof != null) qof.AddToQueryCache(this);
    }

    /// <summary>
    /// For internal use only
    /// </summary>
    public void AddRaw(object obj) {
      // A null obj throws, because the dictionary does not accept null keys.
      _existingQueryMap[obj] = DateTime.Now;
    }
    #endregion

    #region Remove

    /// <summary>
    /// Removes the specified EntityType from the query cache.
    /// </summary>
    /// <param name="entityType"></param>
    public void Remove(Type entityType) {
      // Removing a Type leaves individually added keys of that type in the cache, so Contains
      // still returns true for them. Removing an absent entry does nothing.
      _existingQueryMap.Remove(entityType);
    }

    /// <summary>
    /// Removes the specified EntityKeyList from the query cache.
    /// </summary>
    /// <param name="ekList"></param>
    public void Remove(EntityKeyList ekList) {
      // Removes each key one by one. A Type entry for the list's EntityType is left in place.
      foreach (var entityKey in ekList) Remove(entityKey);
    }

    /// <summary>
    /// Removes a specified EntityKey from the query cache.
    /// </summary>
    /// <param name="entityKey"></param>
    public void Remove(EntityKey entityKey) {
      _existingQueryMap.Remove(entityKey);
    }

    /// <summary>
    /// Clears the query cache.
    /// </summary>
    public void Clear() {
      // Also removes the Type, key and raw entries.
      _existingQueryMap.Clear();
    }
    #endregion

    #endregion

    #region Private Members

    /// <summary>
    /// Contains a keyed entry, either a Type, an EntityKey or a mapping from a 
    /// than a QueryStrategy.  The key key for a the Type is the Type itself.  
    /// The key for an EntityKey is the EntityKey.  All associated values contain the
    /// creation date of queried item.
    /// </summary>
    private IDictionary _existingQueryMap = new Dictionary<object, DateTime>();

    #endregion

    #region Public Members

    /// <summary>
    /// Returns all the keys for the queried Types, queried EntityKeys and QueryStrategy mappings.
    /// All are dereferenced and of their native type.
    /// </summary>
    public ICollection Keys {
      get {
        // This is the live key collection of the map, so it reflects later adds and removes.
        // Changing the cache while enumerating it throws.
        return _existingQueryMap.Keys;
      }
    }

    #endregion
  }

}
