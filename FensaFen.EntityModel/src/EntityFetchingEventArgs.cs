using System.Linq.Expressions;
using System.ComponentModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event argument sent with the <see cref="EntityManager.EntityFetching"/> event. Cancellable.
  /// </summary>
  public class EntityFetchingEventArgs : CancelEventArgs {

    /// <summary>
    /// Constructs a new event object.
    /// </summary>
    /// <param name="query">The query that has been executed.</param>
    public EntityFetchingEventArgs(IEntityQuery query) {
      // The query is fixed at construction; setting Cancel from a handler is the only way to stop
      // the fetch.
      Query = query;
    }

    /// <summary>
    /// The query that triggered the EntityFetching event.
    /// </summary>
    public IEntityQuery Query { get; private set; }
  }
}
