/*
 * Keeps an entity cache's groups in a list, which holds their order for enumeration and CopyTo,
 * and in a dictionary keyed by entity type for lookup, keeping both in step. Adding a group
 * attaches it to the owning cache through its EntityCache property, and removing or clearing
 * detaches it by setting that property to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  internal class EntityGroupCollection : ICollection<EntityGroup> {

    internal EntityGroupCollection(EntityCache entityCache) {
      _entityCache = entityCache;
      _entityGroups = new List<EntityGroup>();
      _entityGroupMap = new Dictionary<Type, EntityGroup>();
    }

    #region Indexer

    /// <summary>
    /// Lookup is by exact type, so a type with no group gives null rather than an exception.
    /// </summary>
    public EntityGroup this[Type entityType] {
      get {
        EntityGroup entityGroup;
        return _entityGroupMap.TryGetValue(entityType, out entityGroup) ? entityGroup : null;
      }
    }

    #endregion

    public void Clear() {
      // Every group is detached from the cache before both stores are emptied.
      _entityGroups.ToList().ForEach(t => t.EntityCache = null);
      _entityGroups.Clear();
      _entityGroupMap.Clear();
    }

    public void Add(EntityGroup entityGroup) {
      CheckLicenseKey();
      // Rejecting a second group for the same EntityType keeps the list and the map at the same
      // count.
      if (_entityGroups.Any(c => c.EntityType.Equals(entityGroup.EntityType)))
        throw new ArgumentException("An EntityGroup with the same EntityType is already is this EntityCache");
      AddEntityGroupCore(entityGroup);
    }

    private void CheckLicenseKey() {
    }

    /// <summary>
    /// Scans the list and compares names with a case-sensitive ordinal match.
    /// </summary>
    public bool Contains(string tableName) {
      return _entityGroups.Any(t => t.Name.Equals(tableName));
    }

    public bool Contains(Type entityType) {
      return _entityGroupMap.ContainsKey(entityType);
    }

    public bool Contains(EntityGroup item) {
      return _entityGroups.Any(t => t.Equals(item));
    }

    public void CopyTo(EntityGroup[] array, int arrayIndex) {
      _entityGroups.CopyTo(array, arrayIndex);
    }

    public int Count {
      get { return _entityGroups.Count; }
    }

    public bool IsReadOnly {
      get { return false; }
    }

    public bool Remove(EntityGroup entityGroup) {
      // The map entry is dropped only when the list actually held the group, so an unknown group
      // returns false and changes nothing.
      if (_entityGroups.Remove(entityGroup)) {
        entityGroup.EntityCache = null;
        _entityGroupMap.Remove(entityGroup.EntityType);
        return true;
      } else {
        return false;
      }
    }

    private void AddEntityGroupCore(EntityGroup entityGroup) {
      _entityGroups.Add(entityGroup);
      _entityGroupMap[entityGroup.EntityType] = entityGroup;
      entityGroup.EntityCache = _entityCache;
    }

    private readonly EntityCache _entityCache;
    private readonly List<EntityGroup> _entityGroups;
    private readonly Dictionary<Type, EntityGroup> _entityGroupMap;

    #region IEnumerable<EntityGroup> Members

    IEnumerator<EntityGroup> IEnumerable<EntityGroup>.GetEnumerator() {
      return _entityGroups.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return _entityGroups.GetEnumerator();
    }

    #endregion
  }
}
