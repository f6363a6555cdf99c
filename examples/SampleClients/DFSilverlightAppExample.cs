using System;
using System.Linq;
using DevForceSilverlightApp;

namespace SampleClients {
  /// <summary>
  /// DFSilverlightApp's host: the page would create MainPageViewModel and bind its grids to Employees and Orders;
  /// reading Orders creates the virtual view, which loads the order count and the first page, and
  /// scrolling reads rows past the loaded ones, which loads their page on demand.
  /// </summary>
  public static class DFSilverlightAppExample {

    public static MainPageViewModel Start(UiThread ui) {
      return ui.Invoke(() => {
        var viewModel = new MainPageViewModel();
        var orders = viewModel.Orders;
        return viewModel;
      });
    }

    /// <summary>The rows of the orders view from first on that are loaded (no load is triggered).</summary>
    public static Order[] LoadedOrders(MainPageViewModel viewModel, int first, int count) {
      return viewModel.Orders.Cast<Order>().Skip(first).Take(count).Where(o => o != null).ToArray();
    }

    public static void Run(UiThread ui) {
      var viewModel = Start(ui);
      ui.WaitFor(() => viewModel.Employees.Count > 0 && LoadedOrders(viewModel, 0, viewModel.Orders.LoadSize).Length == viewModel.Orders.LoadSize);
      ui.Invoke(() => viewModel.Orders[45]);
      ui.WaitFor(() => LoadedOrders(viewModel, 45, 1).Length == 1);
      ui.Invoke(() => {
        Console.WriteLine("DFSilverlightApp: employees " + string.Join(", ", viewModel.Employees.Select(e => e.LastName))
          + "; " + viewModel.Orders.VirtualItemCount + " orders, loaded " + LoadedOrders(viewModel, 0, viewModel.Orders.VirtualItemCount).Length
          + ", row 46 is order " + viewModel.Orders[45].OrderID);
        return true;
      });
    }
  }
}
