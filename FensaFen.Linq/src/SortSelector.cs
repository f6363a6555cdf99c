namespace FensaFen.Linq {
  using System;
  using System.Diagnostics;
  using System.Linq;
  using System.ComponentModel;
  using System.Linq.Expressions;
  using System.Collections;
  using System.Collections.Generic;
  using FensaFen.Core;
  /// <summary>
  /// Class to represent a simple Sort on a single property. Used to support sorting Linq queries on the back-end server.
  /// </summary>
  /// <seealso cref="FensaFen.Core.ISortSelector" />
  /// <seealso cref="FensaFen.Util.PropertyPath" />
  [DebuggerDisplay("{ToString()}")]
  public class SortSelector : MemberSelector, ISortSelector {

    /// <summary>
    /// Constructs a new sort selector.
    /// </summary>
    /// <param name="instanceType">The base instance type for which this sort applies.</param>
    /// <param name="propertyPath">The path to the property upon which to sort.</param>
    /// <param name="sortDirection">The direction in which this sort will occur.</param>
    public SortSelector(Type instanceType, string propertyPath, ListSortDirection sortDirection = ListSortDirection.Ascending) : base(instanceType, propertyPath) {
      this.SortDirection = sortDirection;
    }

    /// <summary>
    /// Constructs a new unresolved SortSelector. This selector will be resolved later.
    /// </summary>
    /// <param name="propertyPath">The path to the property upon which to sort.</param>
    /// <param name="sortDirection">The direction in which this sort will occur.</param>
    public SortSelector(string propertyPath, ListSortDirection sortDirection = ListSortDirection.Ascending) : base(propertyPath) {
      this.SortDirection = sortDirection;
    }

    /// <summary>
    /// Constructs a new sort selector.
    /// </summary>
    /// <param name="instanceType">The base instance type for which this sort applies.</param>
    /// <param name="methodName">The method on which to apply the sort.</param>
    /// <param name="predicate">The predicate to apply.</param>
    /// <param name="sortDirection">The direction in which this sort will occur.</param>
    public SortSelector(Type instanceType, string methodName, IPredicateDescription predicate, ListSortDirection sortDirection = ListSortDirection.Ascending) : base(instanceType, methodName, predicate) {
      this.SortDirection = sortDirection;
    }

    /// <summary>
    /// Constructs a new unresolved SortSelector. This selector will be resolved later.
    /// </summary>
    /// <param name="methodName">The method on which to apply the sort.</param>
    /// <param name="predicate">The predicate to apply.</param>
    /// <param name="sortDirection">The direction in which this sort will occur.</param>
    public SortSelector(string methodName, IPredicateDescription predicate, ListSortDirection sortDirection = ListSortDirection.Ascending) : base(methodName, predicate) {
      this.SortDirection = sortDirection;
    }

    /// <summary>
    /// Constructs a new sort selector.
    /// </summary>
    /// <param name="instanceType">The base instance type for which this sort applies.</param>
    /// <param name="methodName">The method on which to apply the sort.</param>
    /// <param name="projection">The projection to apply.</param>
    /// <param name="sortDirection">The direction in which this sort will occur.</param>
    public SortSelector(Type instanceType, string methodName, IProjectionSelector projection, ListSortDirection sortDirection = ListSortDirection.Ascending) : base(instanceType, methodName, projection) {
      this.SortDirection = sortDirection;
    }

    /// <summary>
    /// Constructs a new unresolved SortSelector. This selector will be resolved later.
    /// </summary>
    /// <param name="methodName">The method on which to apply the sort.</param>
    /// <param name="projection">The projection to apply.</param>
    /// <param name="sortDirection">The direction in which this sort will occur.</param>
    public SortSelector(string methodName, IProjectionSelector projection, ListSortDirection sortDirection = ListSortDirection.Ascending) : base(methodName, projection) {
      this.SortDirection = sortDirection;
    }

    /// <summary>
    /// Constructs a new SortSelector from an existing MemberSelector.
    /// </summary>
    /// <param name="selector">The MemberSelector.</param>
    /// <param name="sortDirection">The direction in which this sort will occur.</param>
    public SortSelector(MemberSelector selector, ListSortDirection sortDirection = ListSortDirection.Ascending) : base(selector) {
      // Ascending is also the default, so passing it keeps the source SortSelector's direction;
      // only descending overrides it.
      if (selector is SortSelector && sortDirection == ListSortDirection.Ascending) {
        this.SortDirection = ((SortSelector)selector).SortDirection;
      }
      else {
        this.SortDirection = sortDirection;
      }
    }

    /// <summary>
    /// Clones this instance.
    /// This method is fairly uninteresting on its own since the <see cref="SortSelector"/> type is immutable. It is primarily useful when subclassing an existing <see cref="SortSelector"/> type.
    /// The purpose of subclassing a <see cref="SortSelector"/> is to provide some custom functionality for a particular domain, and the <see cref="Clone"/> method here will insure that this custom functionality will be properly returned when chaining two instances.
    /// </summary>
    public override MemberSelector Clone() {
      // Passing ascending keeps this instance's own direction through the rule in the copy
      // constructor.
      return new SortSelector(this, ListSortDirection.Ascending);
    }

    /// <summary>
    /// Gets the sort direction for this SortSelector.
    /// </summary>
    public ListSortDirection SortDirection { get; private set; }

    /// <summary>
    /// Produces a flat composite; nested composites are expanded into their single sorts.
    /// </summary>
    public static CompositeSortSelector Combine(IEnumerable<ISortSelector> selectors) {
      return new CompositeSortSelector(selectors);
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString() {
      // Formats as type, path, result type and direction; reading ReturnType and Description on an
      // unresolved selector gives nulls and a placeholder.
      var str = String.Format("{0}.OrderBy({1}: {2} - {3}) ", InstanceType, Description, ReturnType, SortDirection);
      return str;
    }

  }
}
