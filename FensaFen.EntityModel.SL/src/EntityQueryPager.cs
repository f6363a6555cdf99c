using System;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Query pager factory.
  /// </summary>
  /// <seealso cref="EntityQueryPager{T}"/>
  public class EntityQueryPager {

    /// <summary>
    /// Create a <see cref="EntityQueryPager{T}" /> for a query with the specified page size, sortSelector, and base query.
    /// </summary>
    /// <typeparam name="T">Type of items returned by the base query.</typeparam>
    /// <param name="baseQuery">Query that returns the items to be paged; sorted or unsorted.</param>
    /// <param name="sortSelector">Use to initially sort and subsequently resort pages: page 1 is always sorted.</param>
    /// <param name="pageSize">The number of items per page.</param>
    /// <returns>A new <see cref="EntityQueryPager{T}" />.</returns>
    public static EntityQueryPager<T> Create<T>(IEntityQuery<T> baseQuery, ISortSelector sortSelector, int pageSize) {
      // Arguments are passed through unchanged. Checks on pageSize and sortSelector, if any,
      // happen in the EntityQueryPager<T> constructor.
      return new EntityQueryPager<T>(baseQuery, sortSelector, pageSize);
    }

    #region Constructor

    /// <summary>
    /// Constructor. Use static <see cref="EntityQueryPager.Create"/> to create a pager.
    /// </summary>
    public EntityQueryPager() { }
    #endregion // Constructor 
  }
}
