/*
 * Describes one sort key, which is either a property path or a method call over a predicate or
 * projection, together with its direction. All of the member resolution comes from MemberSelector,
 * and this class only adds SortDirection. Combine hands the keys to CompositeSortSelector, which
 * flattens them into one ordered sequence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using FensaFen.Core;
using System.Linq;

#pragma warning disable 1591

namespace FensaFen.Linq {

  [DebuggerDisplay("{ToString()}")]
  public class SortSelector : MemberSelector, ISortSelector {

    public SortSelector(Type instanceType, string propertyPath, ListSortDirection sortDirection = ListSortDirection.Ascending)
      : base(instanceType, propertyPath) {
      SortDirection = sortDirection;
    }

    public SortSelector(string propertyPath, ListSortDirection sortDirection = ListSortDirection.Ascending)
      : base(propertyPath) {
      SortDirection = sortDirection;
    }

    public SortSelector(Type instanceType, string methodName, IPredicateDescription predicate, ListSortDirection sortDirection = ListSortDirection.Ascending)
      : base(instanceType, methodName, predicate) {
      SortDirection = sortDirection;
    }

    public SortSelector(string methodName, IPredicateDescription predicate, ListSortDirection sortDirection = ListSortDirection.Ascending)
      : base(methodName, predicate) {
      SortDirection = sortDirection;
    }

    public SortSelector(Type instanceType, string methodName, IProjectionSelector projection, ListSortDirection sortDirection = ListSortDirection.Ascending)
      : base(instanceType, methodName, projection) {
      SortDirection = sortDirection;
    }

    public SortSelector(string methodName, IProjectionSelector projection, ListSortDirection sortDirection = ListSortDirection.Ascending)
      : base(methodName, projection) {
      SortDirection = sortDirection;
    }

    /// <summary>
    /// Ascending is also the default, so it cannot override a source's direction: copying a
    /// Descending SortSelector with Ascending, or with no direction, keeps Descending, and only
    /// Descending replaces the copied value.
    /// </summary>
    public SortSelector(MemberSelector selector, ListSortDirection sortDirection = ListSortDirection.Ascending)
      : base(selector) {
      if (selector is SortSelector && sortDirection == ListSortDirection.Ascending) {
        this.SortDirection = ((SortSelector)selector).SortDirection;
      } else {
        SortDirection = sortDirection;
      }
    }

    /// <summary>
    /// The copy takes the default direction, so it keeps this selector's SortDirection through the
    /// branch above.
    /// </summary>
    public override MemberSelector Clone() {
      return new SortSelector(this);
    }

    public ListSortDirection SortDirection { get; private set; }

    public static CompositeSortSelector Combine(IEnumerable<ISortSelector> selectors) {
      return new CompositeSortSelector(selectors);
    }


    /// <summary>
    /// The result ends with a space, for example "Order.OrderBy(Total: Decimal - Descending) ".
    /// </summary>
    public override string ToString() {
      var desc = String.Format("{0}.OrderBy({1}: {2} - {3}) ", this.InstanceType, this.Description, this.ReturnType, this.SortDirection);
      return desc;
    }


  }
}
