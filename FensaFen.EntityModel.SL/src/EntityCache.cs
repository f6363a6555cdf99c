using System.Runtime.Serialization;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  ///  A collection of <see cref="EntityGroup"/> instances.
  /// </summary>
  /// <remarks>
  /// The <see cref="EntityManager"/> maintains a default instance of an
  /// EntityCache named "DefaultEntityCache". This cache is global for a given
  /// EntityManager instance and is returned by the EntityManager.DefaultEntityCache
  /// property. In addition to this global cache the EntityManager can also generate 
  /// 'nested' caches, via the EntityManager.NewEntityCache method - which
  /// ultimately results in the construction of a new EntityCache instance. A
  /// nested EntityCache contains a read-only 'merge' of all parent caches, 
  /// not including the DefaultEntityCache, and uses 'pessimistic versioning' for
  /// any queries performed agains the cache. Many DevForce applications never use
  /// client-side EntityCaches directly at all - including most Silverlight applications.
  /// This latter group of developers has yet to discover that their entities are
  /// actually all living within the DefaultEntityCache.
  /// </remarks>
  /// <remarks>
  /// You would use an EntityCache either to provide a pessimistic snapshot of all 
  /// currently cached entities or to provide a 'scratch' cache where a separate modification 
  /// (or query) pass can be made against a subset of a larger set of entities, where
  /// that subset is either read-only, or will eventually need to be merged into a 
  /// parent EntityCache. The default concurrency strategy for an EntityCache
  /// is 'AllowAll'.
  /// <para>
  /// EntityCaches can refer only to other EntityCaches. This restriction is a bit 
  /// awkward, since it means
  /// that even if you only want to query a single element, you still need to construct 
  /// an additional 'result' collection object to hold the that single entity that you want
  /// to fetch. This was deemed preferable to the option of breaking up key groups,
  /// in which a query result could be stored seperately.
  /// </para>
  /// </remarks>
  [DataContract]
  public class EntityCache {

    /// <summary>
    /// Constructs an instance of an EntityCache.
    /// </summary>
    /// <remarks>
    /// Normally you wouldn't call this constructor unless you wanted to create an
    /// unattached or 'detached' EntityCache. A detached cache is useful as a
    /// 'holding area' before one explicitly merges the 'detached' cache with a
    /// another 'attached' cache. In most cases, instead of calling this constructor,
    /// you would instead call one of the EntityManager.NewEntityCache methods.
    /// </remarks>
    public EntityCache() {
      EntityGroups = new EntityGroupCollection(this);
    }

    /// <summary>
    /// Constructs a new instance of an EntityCache as a deep copy of another instance.
    /// </summary>
    /// <param name="entityCache">The EntityCache to copy from.</param>
    /// <remarks>
    /// Unlike the standard copy constructor, this constructor performs a deep copy.
    /// The newly constructed EntityCache will have no EntityManager associated with
    /// it and will be 'detached'.  You can use the 'EntityManager.ImportEntities' method
    /// to 'attach' one to an EntityManager.
    /// </remarks>
    public EntityCache(EntityCache entityCache) : this() {
      // Each group is cloned, so the copy shares no group instances with the source.
      entityCache.EntityGroups.ForEach(g => EntityGroups.Add(g.Clone()));
      // Stays null; set explicitly so the copy is always detached.
      this.EntityManager = null;
    }

    internal EntityGroupCollection EntityGroups {
      get;
      set;
    }


    /// <summary>
    /// Accepts all of the changes made to the entities in this EntityCache since it
    /// was created or since the last call to 'AcceptChanges' or 'RejectChanges'.
    /// </summary>
    public void AcceptChanges() {
      EntityGroups.ForEach(t => t.AcceptChanges());
    }

    /// <summary>
    /// Rejects all of the changes made to the entities in this EntityCache since it
    /// was created or since the last call to 'AcceptChanges' or 'RejectChanges'.
    /// </summary>
    public void RejectChanges() {
      EntityGroups.ForEach(t => t.RejectChanges());
    }

    /// <summary>
    /// Determines whether there are any unsaved changes in this EntityCache.
    /// </summary>
    /// <returns>True if there are any pending unsaved changes in this EntityCache,
    /// otherwise false.</returns>
    public bool HasChanges() {
      // Stops at the first group with changes.
      return (EntityGroups.Any(t => t.HasChanges()));
    }

    /// <summary>
    /// Provides a deep copy of this EntityCache.
    /// </summary>
    /// <returns>A new instance of an EntityCache.</returns>
    /// <remarks>
    /// Unlike the standard copy constructor, this method performs a deep copy.
    /// The newly constructed EntityCache will have no EntityManager associated with
    /// it and will be 'detached'.  You can use the 'EntityManager.ImportEntities' method
    /// to 'attach' one to an EntityManager.
    /// </remarks>
    public EntityCache Clone() {
      return new EntityCache(this);
    }


    /// <summary>
    /// Clears this EntityCache.
    /// </summary>
    /// <remarks>
    /// All references to all entities within this EntityCache will be lost as a result of calling
    /// this method. If there are other variables that happen to also still reference these entities, they
    /// will continue to be valid, but will now be considered detached from this EntityManager if they
    /// were attached to it.
    /// </remarks>
    public void Clear() {
      // Delegates to the group collection; whether each group detaches its entities is decided
      // there.
      EntityGroups.Clear();
    }

    /// <summary>
    /// Returns the EntityManager to which this EntityCache belongs, if any.
    /// </summary>
    public EntityManager EntityManager { get; internal set; } 

  }
}
