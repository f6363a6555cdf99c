/*
 * Holds the entity groups of one EntityCache in two parallel stores: a list that gives order for
 * enumeration, counting and copying, and a dictionary keyed by entity type for fast lookup. Add
 * and Remove update both stores together and set or clear each group's EntityCache back-reference,
 * so a group points at the cache only while it is a member. At most one group per EntityType is
 * allowed.
 */
namespace FensaFen.EntityModel {

  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;

  internal class EntityGroupCollection : ICollection<EntityGroup> {
    EntityCache _entityCache;
    List<EntityGroup> _entityGroups;
    Dictionary<Type, EntityGroup> _entityGroupMap;

    internal EntityGroupCollection(EntityCache entityCache) {
      _entityCache = entityCache;
      _entityGroups = new List<EntityGroup>();
      _entityGroupMap = new Dictionary<Type, EntityGroup>();
    }

    /// <summary>
    /// Returns null rather than throwing when no group is registered for the type.
    /// </summary>
    public EntityGroup this[Type entityType] {
      get {
        EntityGroup entityGroup;
        if (_entityGroupMap.TryGetValue(entityType, out entityGroup)) {
          return entityGroup;
        } else {
          return null;
        }
      }
    }

    public void Clear() {
      // Clears every group's back-reference before both stores are emptied, working over a copy of
      // the list.
      _entityGroups.ToList().ForEach(t => t.EntityCache = null);
      _entityGroups.Clear();
      _entityGroupMap.Clear();
    }

    public void Add(EntityGroup entityGroup) {
      CheckLicenseKey();
      // Duplicates are detected by EntityType equality, so two distinct groups for the same type
      // collide; the check runs before anything is stored, leaving the collection unchanged when
      // it throws.
      if (_entityGroups.Any(c => c.EntityType.Equals(entityGroup.EntityType))) {
        throw new ArgumentException("An EntityGroup with the same EntityType is already is this EntityCache");
      }
      AddEntityGroupCore(entityGroup);
    }

    private void CheckLicenseKey() {
    }

    /// <summary>
    /// Matches by group Name, not by type, with a linear scan and ordinal, case-sensitive string
    /// Equals.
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
      // The map entry is removed only when the list actually held this group, so a non-member
      // sharing an EntityType leaves the registered group's map entry intact.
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
      // Indexer assignment here never overwrites an existing entry because Add has already
      // rejected duplicate types.
      _entityGroupMap[entityGroup.EntityType] = entityGroup;
      entityGroup.EntityCache = _entityCache;
    }

    IEnumerator<EntityGroup> IEnumerable<EntityGroup>.GetEnumerator() {
      return _entityGroups.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return _entityGroups.GetEnumerator();
    }
  }

}
