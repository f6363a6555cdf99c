using System.Collections.Generic;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event fired <i>after</i> the page changes in a paged query
  /// </summary>
  /// <seealso cref="AsyncEventArgs{T}" />
  /// <see cref="EntityQueryPageChangedEventArgs"/>
  public class EntityQueryPageChangedEventArgs<T> : AsyncEventArgs<T> {

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="pageIndex">Index of the page</param>
    /// <param name="results">Results of a query</param>
    public EntityQueryPageChangedEventArgs(int pageIndex, List<T> results) : base(null) {
      // These args describe a page that has already arrived, so they are marked complete at
      // construction and carry no user state.
      IsCompleted = true;
      PageIndex = pageIndex;
      // Results is kept as passed and may be null, which is why PageWasFound checks for null
      // before Any().
      Results = results;
    }

    /// <summary>
    /// Gets the index of the page.
    /// </summary>
    /// <value>
    /// The index of the page.
    /// </value>
    public int PageIndex { get; private set; }

    /// <summary>
    /// Gets the results.
    /// </summary>
    /// <value>
    /// The results.
    /// </value>
    public List<T> Results { get; private set; }

  }
}
