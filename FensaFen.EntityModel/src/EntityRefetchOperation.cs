/*
 * The asynchronous operation for refetching entities by key. Each property reads from or writes to
 * its event args, which keep the flattened keys and receive the results and changed entities.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  public class EntityRefetchOperation : BaseOperation<EntityRefetchedEventArgs, EntityRefetchOperation> {

    internal EntityRefetchOperation(IEnumerable<IEnumerable<EntityKey>> entityKeyGroups, Object userState, Action<EntityRefetchOperation> callback)
      : this(callback, new EntityRefetchedEventArgs(entityKeyGroups, userState)) {
    }

    /// <summary>
    /// Takes prebuilt event args directly instead of building them from key groups.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal EntityRefetchOperation(Action<EntityRefetchOperation> callback, EntityRefetchedEventArgs args)
      : base(callback, args) {
    }

    public IEnumerable<EntityKey> EntityKeys { get {
        return TypedEventArgs.EntityKeys;
      }
    }

    public IEnumerable Results { get {
        return TypedEventArgs.Results;
      }

      // Setters are internal, so the results are filled in by the refetch code before completion.
      internal set {
        TypedEventArgs.Results = value;
      }
    }

    public IList<Object> ChangedEntities { get {
        return TypedEventArgs.ChangedEntities;
      }

      internal set {
        TypedEventArgs.ChangedEntities = value;
      }
    }
  }
}
