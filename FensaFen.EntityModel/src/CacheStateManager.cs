using System;
using System.IO;

namespace FensaFen.EntityModel
{

  /// <summary>
  /// Manages the states of the entities in the EntityCache and restoring these states.
  /// The CacheStateManager can capture these states into an <see cref="EntityCacheState"/>.
  /// </summary>
  /// <remarks>
  /// The ability to capture the entity cache is provided mostly to support offline scenarios 
  /// where we start with an entity cache in a known state, journal until we reconnect and 
  /// then push those JournalEntries to the server.
  /// </remarks>
  ///<example>
  /// The following example illustrates basic capturing of the cache state.
  /// <code>
  /// var state = cacheManager.GetCacheState();
  /// state.Save("CacheStateFileName");
  /// </code>
  /// </example>
  public class CacheStateManager
  {

    #region Public methods

    /// <summary>
    /// Return an <see cref="EntityCacheState"/> captured from the entity cache.
    /// </summary>
    /// <returns>EntityCacheState</returns>
    /// <remarks>
    /// This copies the current cache state into the new EntityCacheState.
    /// </remarks>
    ///<example>
    /// The following example illustrates basic capturing of the cache state into a file.
    /// <code>
    /// var state = cacheManager.GetCacheState();
    /// state.Save("CacheStateFileName");
    /// </code>
    /// </example>
    public EntityCacheState GetCacheState()
    {
      // Public captures always deep clone, so the returned state can be kept and changed without
      // staying bound to the live cache.
      return GetCacheState(true);
    }

    /// <summary>
    /// With useDeepClone false the state built over the manager is returned as is; only callers
    /// that use it at once and drop it should pass false.
    /// </summary>
    internal EntityCacheState GetCacheState(bool useDeepClone)
    {
      var state = new EntityCacheState(_entityManager);
      if (!useDeepClone) {
        return state;
      } else {
        return state.DeepClone();
      }
    }

    /// <summary>
    /// Return an <see cref="EntityCacheState"/> captured from a given collection of entities. 
    /// </summary>
    /// <paramref name="entities">Collection of entities that are to be in the new state</paramref>
    /// <returns></returns>
    ///<example> 
    /// Entities in a given collection may have managed pending insert/delete 
    /// or delete descendants into the result.  These will have the same behavior as when the <see cref="EntityManager.SaveChanges()"/> 
    /// is called.
    /// <code>
    /// var query = from e in _em.Customers
    ///             where e.CompanyName == "Big Cabal"
    ///             select e;
    /// var entities = query.ToList();
    /// var state = cacheManager.GetCacheState(entities);
    /// state.Save("CacheStateFileName");
    /// </code>
    /// </example>
    public EntityCacheState GetCacheState(System.Collections.IEnumerable entities)
    {
      return GetCacheState(entities, true);
    }

    internal EntityCacheState GetCacheState(System.Collections.IEnumerable entities, bool useDeepClone)
    {
      // The entity collection is handed to EntityCacheState unchanged; what happens with an empty
      // collection or duplicate entities is decided there.
      var state = new EntityCacheState(_entityManager, entities);
      if (!useDeepClone) {
        return state;
      } else {
        return state.DeepClone();
      }
    }

    /// <summary>
    /// Capture the entity cache and save these state(s) in a file.
    /// </summary>
    /// <param name="fileName">File to save the state.</param>
    /// <param name="useBinaryFormat">if <b>true</b>, saves data in a binary format. Otherwise, saves data in a XML formatted.</param>
    ///<example>
    /// The following example illustrates saving the cache state into a file.
    /// <code>
    /// cacheManager.SaveCacheState("CacheStateFileName");
    /// </code>
    /// </example>
    public void SaveCacheState(String fileName, bool useBinaryFormat = true)
    {

      // The state is saved at once and never handed out, so the cost of a deep clone is skipped.
      GetCacheState(false).Save(fileName, useBinaryFormat);
    }

    /// <summary>
    /// Capture the state of a given collection of entities and save these state(s) in a file. 
    /// </summary>
    /// <paramref name="entities">Collection of entities that are to be in the new state</paramref>
    /// <param name="fileName">File to save the state.</param>
    /// <param name="useBinaryFormat">if <b>true</b>, saves data in a binary format. Otherwise, saves data in a XML formatted.</param>
    ///<example> 
    /// Entities in a given collection may have managed pending insert/delete 
    /// or delete descendants into the result.  These will have the same behavior as when the <see cref="EntityManager.SaveChanges()"/> 
    /// is called.
    /// <code>
    /// var query = from e in _em.Customers
    ///             where e.CompanyName == "Big Cabal"
    ///             select e;
    /// var entities = query.ToList();
    /// cacheManager.SaveCacheState(entities, "CacheStateFileName");
    /// </code>
    /// </example>
    public void SaveCacheState(System.Collections.IEnumerable entities, String fileName, bool useBinaryFormat = true)
    {
      // Same as the full-cache save, but only the given entities are written; the state is not
      // kept after saving.
      GetCacheState(entities, false).Save(fileName, useBinaryFormat);
    }

    /// <summary>
    /// Capture the entity cache and save these state(s) in a Stream.
    /// </summary>
    /// <param name="stream">Stream to save the state in.</param>
    /// <param name="closeOnExit">if <b>true</b>, the stream will be closed at the end of this operation.</param>
    /// <param name="useBinaryFormat">if <b>true</b>, saves data in a binary format. Otherwise, saves data in a XML formatted.</param>
    public void SaveCacheState(Stream stream, bool closeOnExit = true, bool useBinaryFormat = true)
    {
      // With closeOnExit false the caller keeps the stream open and must close it; useBinaryFormat
      // must match the format given when restoring.
      GetCacheState(false).Save(stream, closeOnExit, useBinaryFormat);
    }

    /// <summary>
    /// Capture the state of a given collection of entities and save these state(s) into a stream. 
    /// </summary>
    /// <param name="stream">Stream to save the state in.</param>
    /// <param name="closeOnExit">if <b>true</b>, the stream will be closed at the end of this operation.</param>
    /// <param name="useBinaryFormat">if <b>true</b>, saves data in a binary format. Otherwise, saves data in a XML formatted.</param>
    ///<example> 
    /// Entities in a given collection may have managed pending insert/delete 
    /// or delete descendants into the result.  These will have the same behavior as when the <see cref="EntityManager.SaveChanges()"/> 
    /// is called.
    /// <code>
    /// var query = from e in _em.Customers
    ///             where e.CompanyName == "Big Cabal"
    ///             select e;
    /// var entities = query.ToList();
    /// cacheManager.SaveCacheState(entities, "CacheStateFileName");
    /// </code>
    /// </example>
    public void SaveCacheState(System.Collections.IEnumerable entities, Stream stream, bool closeOnExit = true, bool useBinaryFormat = true)
    {
      // The stream is left open when closeOnExit is false, so several states can be written to one
      // stream in sequence.
      GetCacheState(entities, false).Save(stream, closeOnExit, useBinaryFormat);
    }

    /// <summary>
    /// Reconstitute a stored state of the entity cache into the entity cache itself.
    /// </summary>
    /// <param name="entityCacheState">The stored state to restore.</param>
    /// <remarks>
    /// The <b>RestoreStrategy</b> set to <see cref="RestoreStrategy.Normal"/>
    /// </remarks>
    ///<example>
    /// The following example illustrates loading the cache state from a file.
    /// <code>
    /// var state = EntityCacheState.Restore("CacheStateFileName");
    /// cacheManager.RestoreCacheState(state);
    /// </code>
    /// </example>
    public void RestoreCacheState(EntityCacheState entityCacheState)
    {
      // Same as calling the strategy overload with RestoreStrategy.Normal.
      entityCacheState.Merge(_entityManager, RestoreStrategy.Normal);
    }

    /// <summary>
    /// Reconstitute a stored state of the entity cache into the entity cache itself.
    /// </summary>
    /// <param name="entityCacheState">The stored state to restore.</param>
    /// <param name="strategy">Indicate how to merge the cache state into the entity cache.</param>
    ///<example>
    /// The following example illustrates loading the cache state from a file.
    /// <code>
    /// var state = EntityCacheState.Restore("CacheStateFileName");
    /// cacheManager.RestoreCacheState(state, RestoreStrategy.Normal);
    /// </code>
    /// </example>
    public void RestoreCacheState(EntityCacheState entityCacheState, RestoreStrategy strategy)
    {
      // The merge goes into this manager's EntityManager, whatever manager the state was captured
      // from.
      entityCacheState.Merge(_entityManager, strategy);
    }

    /// <summary>
    /// Reconstitute a stored state of the entity cache into the entity cache itself.
    /// </summary>
    /// <param name="fileName">File containing the saved state.</param>
    /// <param name="useBinaryFormat">if <b>true</b>, loads data from a binary format. Otherwise, loads data from a XML formatted.</param>
    /// <remarks>
    /// The <b>EntityCacheState</b> is restored from a persisted storage (i.e. a file).  
    /// The <b>RestoreStrategy</b> set to <see cref="RestoreStrategy.Normal"/>
    /// </remarks>
    ///<example>
    /// The following example illustrates loading the cache state from a file.
    /// <code>
    /// cacheManager.RestoreCacheState("CacheStateFileName");
    /// </code>
    /// </example>
    public void RestoreCacheState(String fileName, bool useBinaryFormat = true)
    {
      // Same as the strategy overload with RestoreStrategy.Normal; useBinaryFormat must match the
      // format used by SaveCacheState.
      RestoreCacheState(fileName, RestoreStrategy.Normal, useBinaryFormat);
    }

    /// <summary>
    /// Reconstitute a stored state of the entity cache into the entity cache itself.
    /// </summary>
    /// <param name="fileName">File containing the saved state.</param>
    /// <param name="strategy">Indicate how to merge the cache state into the entity cache.</param>
    /// <param name="useBinaryFormat">if <b>true</b>, loads data from a binary format. Otherwise, loads data from a XML formatted.</param>
    /// <remarks>
    /// The <b>EntityCacheState</b> is restored from a persisted storage (i.e. a file).
    /// </remarks>
    ///<example>
    /// The following example illustrates loading the cache state from a file.
    /// <code>
    /// cacheManager.RestoreCacheState("CacheStateFileName", RestoreStrategy.Normal);
    /// </code>
    /// </example>
    public void RestoreCacheState(String fileName, RestoreStrategy strategy, bool useBinaryFormat = true)
    {
      // The file is read fully into a state before merging, so if reading fails, Merge is never
      // called and the cache is left unchanged.
      EntityCacheState.Restore(fileName, useBinaryFormat).Merge(_entityManager, strategy);
    }

    /// <summary>
    /// Reconstitute a stored state of the entity cache into the entity cache itself.
    /// </summary>
    /// <param name="stream">Stream containing the saved state.</param>
    /// <param name="strategy">Indicate how to merge the cache state into the entity cache.</param>
    /// <param name="closeOnExit">if <b>true</b>, closes the stream at the end of this operation.</param>
    /// <param name="useBinaryFormat">if <b>true</b>, loads data from a binary format. Otherwise, loads data from a XML formatted.</param>
    /// <remarks>
    /// The <b>EntityCacheState</b> is restored from a persisted storage (i.e. a file).
    /// </remarks>
    ///<example>
    /// The following example illustrates loading the cache state from a file.
    /// <code>
    /// cacheManager.RestoreCacheState("CacheStateFileName", RestoreStrategy.Normal);
    /// </code>
    /// </example>
    public void RestoreCacheState(Stream stream, RestoreStrategy strategy, bool closeOnExit = true, bool useBinaryFormat = true)
    {
      // The stream is read in the format given by useBinaryFormat before merging; a failed read
      // leaves the cache unchanged because Merge is not reached.
      EntityCacheState.Restore(stream, closeOnExit, useBinaryFormat).Merge(_entityManager, strategy);
    }

    #endregion

    #region Internals

    // internal constructor so only the EntityManager can construct one.
    internal CacheStateManager(EntityManager entityManager)
    {
      // _entityManager is assigned only here, so each manager captures from and restores into one
      // EntityManager for its whole life.
      _entityManager = entityManager;
    }

    #endregion

    private EntityManager _entityManager;

  }

}
