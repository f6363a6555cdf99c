using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event fired prior to a page change in a paged query
  /// </summary>
  /// <see cref="EntityQueryPageChangedEventArgs"/>
  /// <seealso cref="System.ComponentModel.CancelEventArgs" />
  public class EntityQueryPageChangingEventArgs : System.ComponentModel.CancelEventArgs {

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="pageIndex">Index of the page</param>
    public EntityQueryPageChangingEventArgs(int pageIndex) {
      // The page index is stored as given; nothing here checks it against the page count, so a
      // handler may see a negative or out-of-range index.
      PageIndex = pageIndex;
    }

    /// <summary>
    /// Gets the index of the page.
    /// </summary>
    /// <value>
    /// The index of the page.
    /// </value>
    public int PageIndex { get; private set; }

  }
}
