/*
 * Keeps track of child entity aspects waiting for a parent, grouped by parent key and relation
 * link. AddToMap registers a child, and a child is added only once per group. FindAndRemoveFromMap
 * hands back the whole group and removes it, or returns null if there is none. RemoveChild removes
 * one child.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace FensaFen.EntityModel {
  internal class UnresolvedParentMap {

    [DebuggerDisplay("{Key} - {Link}")]
    internal class EntityKeyAndLink {
      public EntityKeyAndLink(EntityKey key, EntityRelationLink link) {
        Key = key;
        Link = link;
      }

      public EntityKey Key { get; set; }
      public EntityRelationLink Link { get; set; }

      /// <summary>
      /// The XOR uses the same two parts as Equals, so equal pairs hash alike.
      /// </summary>
      public override int GetHashCode() {
        return Key.GetHashCode() ^ Link.GetHashCode();
      }

      public override bool Equals(object obj) {
        var other = obj as EntityKeyAndLink;
        if (other == null) return false;
        return other.Key.Equals(Key) && other.Link.Equals(Link);
      }
    }

    public void AddToMap(EntityKey parentEntityKey, EntityRelationLink link, EntityAspect wrapperToAdd) {
      // All three methods turn the key into BasemostEntityKey before use, so they must keep the
      // same form or their lookups will not match.
      var map = new EntityKeyAndLink(parentEntityKey.BasemostEntityKey, link);
      HashSet<EntityAspect> wrappers;
      if (!_map.TryGetValue(map, out wrappers)) {
        wrappers = new HashSet<EntityAspect>();
        _map.Add(map, wrappers);
      }
      if (!wrappers.Contains(wrapperToAdd))
        wrappers.Add(wrapperToAdd);
    }

    public HashSet<EntityAspect> FindAndRemoveFromMap(EntityKey parentEntityKey, EntityRelationLink link) {
      var map = new EntityKeyAndLink(parentEntityKey.BasemostEntityKey, link);
      HashSet<EntityAspect> wrappers;
      if (!_map.TryGetValue(map, out wrappers)) return null;
      _map.Remove(map);
      return wrappers;
    }

    public void RemoveChild(EntityKey parentEntityKey, EntityRelationLink link, EntityAspect childWrapper) {
      var map = new EntityKeyAndLink(parentEntityKey.BasemostEntityKey, link);
      HashSet<EntityAspect> wrappers;
      if (!_map.TryGetValue(map, out wrappers)) return;
      wrappers.Remove(childWrapper);
      // An emptied group is dropped, so FindAndRemoveFromMap returns null rather than an empty
      // set.
      if (!wrappers.Any())
        _map.Remove(map);
    }

    Dictionary<EntityKeyAndLink, HashSet<EntityAspect>> _map = new Dictionary<EntityKeyAndLink, HashSet<EntityAspect>>();
  }
}
