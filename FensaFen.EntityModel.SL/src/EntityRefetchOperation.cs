using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  /// <seealso cref="BaseOperation{FensaFen.EntityModel.EntityRefetchedEventArgs}" />
  public class EntityRefetchOperation : BaseOperation<EntityRefetchedEventArgs, EntityRefetchOperation> {
    /// <summary>
    /// This builds the args from the key groups at construction, so EntityKeys is fixed before the
    /// refetch runs.
    /// </summary>
    internal EntityRefetchOperation(IEnumerable<IEnumerable<EntityKey>>entityKeyGroups, object userState, Action<EntityRefetchOperation> callback)
      : this(callback, new EntityRefetchedEventArgs(entityKeyGroups, userState)) { }

    /// <summary>
    /// This overload accepts ready-made args so that a fake operation can be built; the attribute
    /// only marks it that way.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal EntityRefetchOperation(Action<EntityRefetchOperation> callback, EntityRefetchedEventArgs args)
      : base(callback, args) { }

    /// <summary>
    /// Gets the refetched entity keys.
    /// </summary>
    /// <remarks>
    /// The refetched entity keys will contain all entity keys which were selected for refetch,
    /// even if an entity was not refetched due to concurrency violation.
    /// </remarks>
    /// <value>
    /// The entity keys.
    /// </value>
    public IEnumerable<EntityKey> EntityKeys { get { return TypedEventArgs.EntityKeys; } }

    /// <summary>
    /// Gets the results.
    /// </summary>
    /// <value>
    /// The results.
    /// </value>
    public System.Collections.IEnumerable Results {
      // Results and ChangedEntities stay null until the refetch assigns them through these
      // internal setters.
      get { return TypedEventArgs.Results; }
      internal set { TypedEventArgs.Results = value; }
    }

    /// <summary>
    /// Gets the changed entities.
    /// </summary>
    /// <value>
    /// The changed entities.
    /// </value>
    public IList<object> ChangedEntities {
      // This forwards to the args, so the operation and its event args always expose the same
      // list.
      get { return TypedEventArgs.ChangedEntities; }
      internal set { TypedEventArgs.ChangedEntities = value; }
    }
  }
}
