/*
 * Runs each sample client through its example helper on a shared UiThread, against the in-process
 * server seeded by FakeServer, and checks what the sample loads, filters, sorts and pages. The
 * licence state and the seed are set once, in the static constructor. Each test gets a new
 * UiThread, and Dispose fails the test if anything on that thread recorded an error. The last test
 * skips the server and fills a cache-only EntityManager by hand.
 */
using System;
using System.Linq;
using FensaFen.Tests;
using SampleClients;
using Xunit;

// The tests share process-wide state (licence state, composition, the fake store): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaFen.Samples.Tests {
  /// <summary>
  /// Each sample run from its example (the host's part) on a UI thread against the in-process entity
  /// server, whose default context is served by the seeded fake backing store.
  /// </summary>
  public class SampleTests : IDisposable {
    /// <summary>
    /// Runs once before the first test; the licence state and the fake store are process-wide, so
    /// each test sees the same seed.
    /// </summary>
    static SampleTests() {
      LicenseState.SetLicensed();
      FakeServer.Seed();
    }

    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own UI thread.
    /// </summary>
    readonly UiThread _ui = new UiThread();

    public void Dispose() {
      // Exceptions thrown on the UI thread are only seen here, and they must be checked before the
      // thread is disposed.
      Assert.Empty(_ui.Errors);
      _ui.Dispose();
    }

    [Fact]
    public void MvvmLightDemoLoadsTheCustomersFromTheServerOrderedByName() {
      var main = MvvmLightDemoExample.Start(_ui);
      Assert.True(MvvmLightDemoExample.WaitLoaded(_ui, main));
      // The assertions run on the UI thread; the lambda returns a value because Invoke passes one
      // back, as the last test uses.
      _ui.Invoke(() => {
        Assert.Equal("Customers loaded.", main.Message);
        Assert.Equal(new[] { "ALPINE SKI HOUSE", "CONTOSO FOODS", "FABRIKAM GOODS", "NORTHWIND TRADERS", "WIDE WORLD IMPORTERS" },
          main.Customers.Select(c => c.CompanyName));
        Assert.Same(main.Customers[0], main.CurrentCustomer);
        return true;
      });
    }

    [Fact]
    public void MvvmLightDemoInTheDesignerShowsTheDesignCustomersAndTheirOrders() {
      // The designer path is not awaited: its design-time data is expected to be present as soon
      // as it starts.
      var main = MvvmLightDemoExample.StartInDesigner(_ui);
      _ui.Invoke(() => {
        Assert.Equal("Customers loaded.", main.Message);
        Assert.Equal(11, main.Customers.Count);
        Assert.Equal("THE DESIGN WIDTH COMPANY NAME", main.CurrentCustomer.CompanyName);
        Assert.Equal(new[] { 1, 2, 3 }, main.CurrentCustomer.Orders.Select(o => o.OrderID).OrderBy(i => i));
        return true;
      });
    }

    [Fact]
    public void SilverlightApplication1PagesFiltersAndSortsOrderLinesOnTheServer() {
      var context = SilverlightApplication1Example.Start(_ui);
      // Each Reload applies one change and waits for the reload: no change, then quantity over 20,
      // then unit price descending, then page index 1, which is the second page.
      Assert.True(SilverlightApplication1Example.Reload(_ui, context, null));
      Assert.True(SilverlightApplication1Example.Reload(_ui, context, data => SilverlightApplication1Example.FilterQuantityOver(data, 20)));
      Assert.True(SilverlightApplication1Example.Reload(_ui, context, SilverlightApplication1Example.SortByUnitPriceDescending));
      Assert.True(SilverlightApplication1Example.Reload(_ui, context, data => Assert.True(data.MoveToPage(1))));
      _ui.Invoke(() => {
        // Forty rows with quantity over 20, in pages of ten, make four pages; the second page
        // under this sort is expected to hold quantities 50 down to 41.
        Assert.Equal(40, context.Data.TotalItemCount);
        Assert.Equal(4, context.Data.PageCount);
        Assert.Equal(Enumerable.Range(41, 10).Reverse().Select(q => (short)q),
          context.Data.Cast<SilverlightApplication1.Order_Detail>().Select(d => d.Quantity));
        return true;
      });
    }

    [Fact]
    public void DFSilverlightAppLoadsTheEmployeesAndTheOrdersPageByPage() {
      var viewModel = DFSilverlightAppExample.Start(_ui);
      // The first load brings in the three employees and only orders 1 to 20 of the 50-row window.
      Assert.True(_ui.WaitFor(() => viewModel.Employees.Count == 3 && DFSilverlightAppExample.LoadedOrders(viewModel, 0, 50).Length == 20));
      _ui.Invoke(() => {
        Assert.Equal(50, viewModel.Orders.VirtualItemCount);
        Assert.Equal(Enumerable.Range(1, 20), DFSilverlightAppExample.LoadedOrders(viewModel, 0, 20).Select(o => o.OrderID));
        // Row 45 is still unloaded here; the wait below expects rows 40 to 49 to arrive after this
        // access.
        Assert.Null(viewModel.Orders[45]);
        return true;
      });
      Assert.True(_ui.WaitFor(() => DFSilverlightAppExample.LoadedOrders(viewModel, 40, 10).Length == 10));
      Assert.Equal(46, _ui.Invoke(() => viewModel.Orders[45].OrderID));
    }

    [Fact]
    public void DFSilverlightAppSupplierListsItsProducts() {
      // With a cache-only query strategy, supplier.Products can only resolve from the attached
      // entities, and product 3 belongs to supplier 8 and must be left out.
      var em = new FensaFen.EntityModel.EntityManager(false) { DefaultQueryStrategy = FensaFen.EntityModel.QueryStrategy.CacheOnly };
      var supplier = new DevForceSilverlightApp.Supplier { SupplierID = 7 };
      em.AttachEntity(supplier);
      foreach (var id in new[] { 1, 2 }) em.AttachEntity(new DevForceSilverlightApp.Product { ProductID = id, SupplierID = 7 });
      em.AttachEntity(new DevForceSilverlightApp.Product { ProductID = 3, SupplierID = 8 });
      Assert.Equal(new[] { 1, 2 }, supplier.Products.Select(p => p.ProductID).OrderBy(i => i));
    }
  }
}
