/*
 * Multimap from a pair of entity key and relation link to a set of entity wrappers. AddToMap
 * creates the set on first use, FindAndRemoveFromMap hands back and drops a whole set, and
 * RemoveChild removes one wrapper and drops a set once it is empty, so every set held in the map
 * has at least one member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace FensaFen.EntityModel {
  internal class UnresolvedParentMap  {

    public void AddToMap(EntityKey parentEntityKey, EntityRelationLink link, EntityWrapper wrapperToAdd) {
      var key = new EntityKeyAndLink(parentEntityKey, link);
      HashSet<EntityWrapper> children;
      if (! _map.TryGetValue(key, out children) ) {
        children = new HashSet<EntityWrapper>();
        _map.Add(key, children);
      }
      // Adding the same wrapper twice leaves the set unchanged.
      if (!children.Contains(wrapperToAdd)) {
        children.Add(wrapperToAdd);
      } 
    }

    public HashSet<EntityWrapper> FindAndRemoveFromMap( EntityKey parentEntityKey, EntityRelationLink link) {
      var key = new EntityKeyAndLink(parentEntityKey, link);
      HashSet<EntityWrapper> children;
      if ( _map.TryGetValue(key, out children)) {
        _map.Remove(key);
        return children;
      }
      // Absence is reported as null, not as an empty set.
      return null;
    }

    public void RemoveChild( EntityKey parentEntityKey, EntityRelationLink link, EntityWrapper childWrapper) {
      var key = new EntityKeyAndLink(parentEntityKey, link);
      HashSet<EntityWrapper> children;
      if (!_map.TryGetValue(key, out children)) {
        return;
      }
      children.Remove(childWrapper);
      if (!children.Any()) {
        _map.Remove(key);
      }
    }

    Dictionary<EntityKeyAndLink, HashSet<EntityWrapper>> _map = new Dictionary<EntityKeyAndLink, HashSet<EntityWrapper>>();

    [DebuggerDisplay("{Key} - {Link}")]
    internal class EntityKeyAndLink {
      public EntityKeyAndLink(EntityKey key, EntityRelationLink link) {
        this.Key = key;
        this.Link = link;
      }
      public EntityKey Key { get; set; }
      public EntityRelationLink Link { get; set; }
      public override int GetHashCode() {
        return this.Key.GetHashCode() ^ this.Link.GetHashCode();
      }
      public override bool Equals(object obj) {
        var other = obj as EntityKeyAndLink;
        if (other == null) return false;
        return other.Key.Equals(this.Key) && other.Link.Equals(this.Link);
      }
    }
  }
}
