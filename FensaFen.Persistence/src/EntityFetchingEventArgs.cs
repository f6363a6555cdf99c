using System.ComponentModel;

namespace FensaFen.Persistence {
  /// <summary>
  /// An event args for a EntityFetching event.
  /// </summary>
  public class EntityFetchingEventArgs : CancelEventArgs {
    private IEntityQuery mEntityQuery;

    /// <summary>
    /// The EntityQuery that is about to be sent to the database.
    /// </summary>
    public IEntityQuery Query {
      get { return mEntityQuery; }
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="pEntityQuery"></param>
    public EntityFetchingEventArgs(IEntityQuery pEntityQuery) {
      // Cancel comes from CancelEventArgs. The query is stored without a check and may be null.
      this.mEntityQuery = pEntityQuery;
    }
  }
}
