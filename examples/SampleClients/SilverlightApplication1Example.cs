using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using SilverlightApplication1;
using Telerik.Windows.Data;

namespace SampleClients {
  /// <summary>
  /// SilverlightApplication1's host: MainPage sets its DataContext to a new MyDataContext and the grid binds to Data,
  /// whose first read loads page 1; the grid's filter row, column header and pager then put a filter
  /// and a sort on the view and move to page 2, each change reloading from the server.
  /// </summary>
  public static class SilverlightApplication1Example {

    public static MyDataContext Start(UiThread ui) {
      return ui.Invoke(() => {
        var context = new MyDataContext();
        var data = context.Data;
        return context;
      });
    }

    /// <summary>Does what the page would (on the UI thread) and waits until the page's rows and the total count are back.</summary>
    public static bool Reload(UiThread ui, MyDataContext context, Action<MyQueryableCollectionView> pageAction) {
      int rows = 0, counts = 0;
      ui.Invoke(() => {
        ((INotifyCollectionChanged)context.Data.SourceCollection).CollectionChanged += (s, e) => rows++;
        context.Data.PropertyChanged += (s, e) => { if (e.PropertyName == "TotalItemCount") counts++; };
        if (pageAction != null) pageAction(context.Data);
        return true;
      });
      return ui.WaitFor(() => rows > 0 && counts > 0);
    }

    public static void FilterQuantityOver(MyQueryableCollectionView data, short quantity) {
      data.FilterDescriptors.Add(new FilterDescriptor("Quantity", FilterOperator.IsGreaterThan, quantity));
    }

    public static void SortByUnitPriceDescending(MyQueryableCollectionView data) {
      data.SortDescriptors.Add(new SortDescriptor { Member = "UnitPrice", SortDirection = ListSortDirection.Descending });
    }

    public static void Run(UiThread ui) {
      var context = Start(ui);
      Reload(ui, context, null);
      Reload(ui, context, data => FilterQuantityOver(data, 20));
      Reload(ui, context, SortByUnitPriceDescending);
      Reload(ui, context, data => data.MoveToPage(1));
      ui.Invoke(() => {
        var rows = context.Data.Cast<Order_Detail>().Select(d => d.OrderID + "/" + d.ProductID + " x" + d.Quantity);
        Console.WriteLine("SilverlightApplication1: page " + (context.Data.PageIndex + 1) + " of " + context.Data.PageCount
          + ", " + context.Data.TotalItemCount + " order lines: " + string.Join(", ", rows));
        return true;
      });
    }
  }
}
