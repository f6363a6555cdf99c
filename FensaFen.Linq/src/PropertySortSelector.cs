using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using FensaFen.Core;

namespace FensaFen.Linq {

  /// <summary>
  /// Sort on a (possibly nested) property, combinable with ThenBy. Kept for older callers; it is
  /// converted to a <see cref="SortSelector"/> or <see cref="CompositeSortSelector"/> before use.
  /// </summary>
  [Obsolete("Use SortSelector instead")]
  [System.Diagnostics.DebuggerDisplay("{ToString()}")]
  public class PropertySortSelector : CompositePropertySelector, IPropertySortSelector, ISortSelector {

    /// <summary>
    /// Create a new instance of the PropertySortSelector that represents a simple sort business object sort.
    /// </summary>
    /// <param name="instanceType">The BusinessObject type of object to be sorted.</param>
    /// <param name="propertyName">The name of the BOType property to be sorted.</param>
    /// <param name="sortDirection">The direction of the sort.</param>
    public PropertySortSelector(Type instanceType, string propertyName, ListSortDirection sortDirection = ListSortDirection.Ascending)
      : base(instanceType, propertyName) {
      this.SortDirection = sortDirection;
    }

    protected PropertySortSelector(PropertySortSelector selector) : base(selector) {
      this.SortDirection = selector.SortDirection;
    }

    protected override CompositePropertySelector Clone() {
      return new PropertySortSelector(this);
    }

    public ListSortDirection SortDirection { get; private set; }

    public static PropertySortSelector Combine(IEnumerable<PropertySortSelector> propertySortSelectors) {
      return CompositePropertySelector.Combine<PropertySortSelector>(propertySortSelectors);
    }

    public PropertySortSelector ThenBy(string propertyName, ListSortDirection sortDirection = ListSortDirection.Ascending) {
      return ThenBy(new PropertySortSelector(this.InstanceType, propertyName, sortDirection));
    }

    public PropertySortSelector ThenBy(PropertySortSelector propertySortSelector) {
      return this.Add<PropertySortSelector>(propertySortSelector);
    }

    public IEnumerable<PropertySortSelector> GetChainedSelectors() {
      return this.Selectors.Cast<PropertySortSelector>();
    }

    internal ISortSelector ToNonObsoleteSortSelector() {
      // Cached, as for PropertyProjectionSelector.
      if (_convertedSortSelector == null) {
        var resultSelectors = GetChainedSelectors().Select(
          pss => new SortSelector(pss.InstanceType, pss.PropertyName, pss.SortDirection)).ToList();
        if (resultSelectors.Count == 1) {
          _convertedSortSelector = resultSelectors[0];
        } else {
          _convertedSortSelector = new CompositeSortSelector(resultSelectors.Cast<ISortSelector>());
        }
      }
      return _convertedSortSelector;
    }

    /// <summary>
    /// Return a string that shows the property and its associated sort-order.
    /// </summary>
    public override string ToString() {
      string result = String.Format("{0}.OrderBy ", this.InstanceType);
      string second = this.GetChainedSelectors()
        .Select(selector => String.Format(
          "({0}: {1} - {2})",
          selector.PropertyName,
          selector.PropertyType,
          selector.SortDirection
          )).ToAggregateString(" ThenBy ");
      return result + second;
    }

    private ISortSelector _convertedSortSelector;
  }
}
