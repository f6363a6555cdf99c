using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <seealso cref="AsyncEventArgs{T}" />
  /// <seealso cref="EntityRefetchOperation"/>
  public class EntityRefetchedEventArgs : AsyncEventArgs<IEnumerable> {

    internal EntityRefetchedEventArgs(IEnumerable<IEnumerable<EntityKey>> entityKeyGroups, object userState) : base(userState) {
      // Key groups are flattened into one list, so a key that appears in two groups appears twice
      // here.
      EntityKeys = entityKeyGroups.SelectMany(ekg => ekg).ToList();
    }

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
    public IEnumerable<EntityKey> EntityKeys { get; internal set; }

    /// <summary>
    /// Gets the changed entities.
    /// </summary>
    /// <value>
    /// The changed entities.
    /// </value>
    public IList<object> ChangedEntities { get; internal set; }

    /// <summary>
    /// Gets the results.
    /// </summary>
    /// <value>
    /// The results.
    /// </value>
    public System.Collections.IEnumerable Results { get; internal set; }
  }
}
