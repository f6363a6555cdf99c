// Stand-in for Telerik.Windows.Data: the filter, sort and group descriptors a grid puts on a
// QueryableCollectionView, and their collections (each change refreshes the view).
namespace Telerik.Windows.Data {
  using System.Collections.ObjectModel;
  using System.ComponentModel;

  /// <summary>Stand-in: the comparison a FilterDescriptor applies.</summary>
  public enum FilterOperator {
    IsEqualTo,
    IsNotEqualTo,
    IsLessThan,
    IsLessThanOrEqualTo,
    IsGreaterThanOrEqualTo,
    IsGreaterThan
  }

  /// <summary>Stand-in: keeps the items whose Member compares to Value by Operator.</summary>
  public class FilterDescriptor {
    public FilterDescriptor(string member, FilterOperator filterOperator, object value) {
      Member = member;
      Operator = filterOperator;
      Value = value;
    }

    public string Member { get; set; }
    public FilterOperator Operator { get; set; }
    public object Value { get; set; }
  }

  /// <summary>Stand-in: orders the items by Member.</summary>
  public class SortDescriptor {
    public string Member { get; set; }
    public ListSortDirection SortDirection { get; set; }
  }

  /// <summary>Stand-in: groups the items by Member.</summary>
  public class GroupDescriptor {
    public string Member { get; set; }
  }

  /// <summary>Stand-in: the view's filters, all of which an item must pass.</summary>
  public class CompositeFilterDescriptorCollection : ObservableCollection<FilterDescriptor> { }

  /// <summary>Stand-in: the view's sort order, first descriptor first.</summary>
  public class SortDescriptorCollection : ObservableCollection<SortDescriptor> { }

  /// <summary>Stand-in: the view's grouping.</summary>
  public class GroupDescriptorCollection : ObservableCollection<GroupDescriptor> { }
}
