/*
 * Completion data for an entity refetch: the requested keys plus the results and changed entities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel {
  public class EntityRefetchedEventArgs : AsyncEventArgs<IEnumerable> {
    internal EntityRefetchedEventArgs(IEnumerable<IEnumerable<EntityKey>> entityKeyGroups, Object userState) : base(userState) {
      // Groups are flattened into one list up front, so [[k1,k2],[k3]] becomes [k1,k2,k3] and
      // later changes to the groups have no effect.
      EntityKeys = entityKeyGroups.SelectMany(ekg => ekg).ToList();
    }

    public IEnumerable<EntityKey> EntityKeys { get; internal set; }
    public IList<Object> ChangedEntities { get; internal set; }
    public IEnumerable Results { get; internal set; }
  }
}
