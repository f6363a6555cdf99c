// Stand-in for Telerik.Windows.Data.QueryableCollectionView: a view over a source collection that
// filters, sorts, groups and pages it, and refreshes (CollectionChanged Reset) whenever the source,
// a descriptor collection, the page size or the page changes.
namespace Telerik.Windows.Data {
  using System;
  using System.Collections;
  using System.Collections.Specialized;
  using System.ComponentModel;
  using System.Linq;

  /// <summary>Stand-in: the paged, filtered and sorted view a grid binds to.</summary>
  public class QueryableCollectionView : IEnumerable, INotifyCollectionChanged, INotifyPropertyChanged {
    int _pageSize;

    public QueryableCollectionView(IEnumerable source) {
      SourceCollection = source;
      QueryableSourceCollection = source.AsQueryable();
      FilterDescriptors = new CompositeFilterDescriptorCollection();
      SortDescriptors = new SortDescriptorCollection();
      GroupDescriptors = new GroupDescriptorCollection();
      FilterDescriptors.CollectionChanged += (s, e) => Refresh();
      SortDescriptors.CollectionChanged += (s, e) => Refresh();
      GroupDescriptors.CollectionChanged += (s, e) => Refresh();
      var notifying = source as INotifyCollectionChanged;
      if (notifying != null) notifying.CollectionChanged += (s, e) => Refresh();
      TotalItemCount = QueryableSourceCollection.Cast<object>().Count();
    }

    public event NotifyCollectionChangedEventHandler CollectionChanged;
    public event PropertyChangedEventHandler PropertyChanged;

    public IEnumerable SourceCollection { get; private set; }
    protected IQueryable QueryableSourceCollection { get; private set; }

    public CompositeFilterDescriptorCollection FilterDescriptors { get; private set; }
    public SortDescriptorCollection SortDescriptors { get; private set; }
    public GroupDescriptorCollection GroupDescriptors { get; private set; }
    public bool IsGrouped { get { return GroupDescriptors.Count > 0; } }

    public int PageSize {
      get { return _pageSize; }
      set { _pageSize = value; OnPropertyChanged(new PropertyChangedEventArgs("PageSize")); Refresh(); }
    }

    public int PageIndex { get; private set; }

    /// <summary>The pages TotalItemCount fills at PageSize items a page.</summary>
    public int PageCount {
      get { return PageSize > 0 ? (TotalItemCount + PageSize - 1) / PageSize : 1; }
    }

    /// <summary>Moves to the page (0-based) when it exists; false otherwise.</summary>
    public bool MoveToPage(int pageIndex) {
      if (pageIndex < 0 || pageIndex >= PageCount || pageIndex == PageIndex) return false;
      PageIndex = pageIndex;
      OnPropertyChanged(new PropertyChangedEventArgs("PageIndex"));
      Refresh();
      return true;
    }

    /// <summary>All the items that pass the filters (the count the pager reads).</summary>
    public virtual int TotalItemCount { get; protected set; }

    /// <summary>The items in the view.</summary>
    public virtual int ItemCount {
      get { return CreateView().Cast<object>().Count(); }
    }

    /// <summary>The source filtered, sorted, grouped and paged by the descriptors.</summary>
    protected virtual IQueryable CreateView() {
      var view = QueryableSourceCollection.Where(FilterDescriptors).Sort(SortDescriptors).Page(PageIndex, PageSize);
      return IsGrouped ? view.GroupBy(GroupDescriptors) : view;
    }

    public IEnumerator GetEnumerator() {
      return CreateView().GetEnumerator();
    }

    protected void Refresh() {
      TotalItemCount = QueryableSourceCollection.Where(FilterDescriptors).Cast<object>().Count();
      var handler = CollectionChanged;
      if (handler != null) handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) {
      var handler = PropertyChanged;
      if (handler != null) handler(this, args);
    }
  }
}
