using System.ComponentModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event arguments for the EntityManager.Fetching event which is fired prior to executing an EntityQuery.
  /// </summary>
  public class EntityFetchingEventArgs : CancelEventArgs {

    /// <summary>
    /// EntityFetchingEventArgs constructor.
    /// </summary>
    /// <param name="query">The EntityQuery instance</param>
    public EntityFetchingEventArgs(IEntityQuery query) {
      // The query is fixed at construction; handlers can set Cancel but cannot swap the query.
      this.Query = query;
    }

    /// <summary>
    /// The query to be executed.
    /// </summary>
    public IEntityQuery Query { get; private set; }
  }
}
