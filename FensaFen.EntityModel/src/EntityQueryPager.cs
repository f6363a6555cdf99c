using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Class used to create a new <see cref="EntityQueryPager{T}"/>.
  /// </summary>
  public class EntityQueryPager {

    /// <summary>
    /// Returns a new instance of the <see cref="EntityQueryPager{T}"/> class.
    /// </summary>
    /// <typeparam name="T">The type of the results generated. An entity type.</typeparam>
    /// <param name="baseQuery">The query defining the base query this pager will operate on.</param>
    /// <param name="sortSelector">An <see cref="ISortSelector"/> that uses the target entity type as its type paramater.</param>
    /// <param name="pageSize">An integer specifying the SkipCount works on.</param>
    /// <returns>An <see cref="EntityQueryPager{T}"/>.</returns>
    public static EntityQueryPager<T> Create<T>(IEntityQuery<T> baseQuery, ISortSelector sortSelector, int pageSize) {
      // Arguments are passed through unchanged; checks of pageSize and the sort selector, if any,
      // happen in the pager constructor.
      return new EntityQueryPager<T>(baseQuery, sortSelector, pageSize);
    }
  }
}
