using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event fired <i>before</i> the page is queried in a paged query
  /// </summary>
  /// <seealso cref="EntityQueryPageChangingEventArgs"/>
  public class EntityQueryPageFetchingEventArgs<T> : EventArgs {

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="query">Query to fetch</param>
    /// <param name="pageIndex">Index of the page</param>
    public EntityQueryPageFetchingEventArgs(IEntityQuery<T> query, int pageIndex) {
      // The cast throws InvalidCastException if a different IEntityQuery implementation is passed,
      // and a null query stays null.
      Query = (EntityQuery<T>) query;
      // Handlers read this index to learn which page is about to be queried.
      PageIndex = pageIndex;
    }

    /// <summary>
    /// Gets the query.
    /// </summary>
    /// <value>
    /// The query.
    /// </value>
    public EntityQuery<T> Query { get; private set; }

    /// <summary>
    /// Gets the index of the page.
    /// </summary>
    /// <value>
    /// The index of the page.
    /// </value>
    public int PageIndex { get; private set; }
  }
}
