using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core.Composition;
using FensaFen.EntityModel;

namespace SampleClients {
  /// <summary>
  /// The entity server's side of these runs, not the samples': the samples' managers use the default
  /// composition context, and the in-process entity server (EntityServer, local EntityService) has
  /// no database here. This resolver, found by composition in this probed assembly, has the server
  /// resolve the default context's name to a fake context of that name, so the server queries its
  /// fake backing store; Seed fills that store with the rows a Northwind database would hold.
  /// </summary>
  public class FakeDefaultContextResolver : BaseCompositionContextResolver {
    static readonly CompositionContext __fakeDefault = CompositionContext.Fake.WithName(CompositionContext.Default.Name);

    public override CompositionContext GetCompositionContext(string compositionContextName) {
      if (compositionContextName == CompositionContext.Default.Name) return __fakeDefault;
      if (compositionContextName == CompositionContext.Fake.Name) return CompositionContext.Fake;
      return null;
    }
  }

  public static class FakeServer {

    /// <summary>Puts the sample rows into the fake backing store of the server's default context.</summary>
    public static void Seed() {
      var em = new EntityManager(false);
      em.AttachEntities(MvvmLightDemoRows());
      em.AttachEntities(OrderDetailRows());
      em.AttachEntities(EmployeeAndOrderRows());
      EntityServerFakeBackingStore.Local.GetInstance(CompositionContext.Default.Name).Restore(em.CacheStateManager.GetCacheState());
    }

    /// <summary>MvvmLightDemo: five customers (one with two orders).</summary>
    static IEnumerable<object> MvvmLightDemoRows() {
      var names = new[] { "Wide World Importers", "Alpine Ski House", "Northwind Traders", "Contoso Foods", "Fabrikam Goods" };
      var customers = names.Select(n => new MvvmLightDemo.Customer { CustomerID = Guid.NewGuid(), CompanyName = n, Country = "Norway" }).ToList();
      var orders = Enumerable.Range(1, 2).Select(i => new MvvmLightDemo.Order { OrderID = i, CustomerID = customers[2].CustomerID, ShipCity = "Oslo" });
      return customers.Cast<object>().Concat(orders);
    }

    /// <summary>SilverlightApplication1: 60 order lines, orders 10248 to 10259 with products 1 to 5; Quantity runs 1 to 60.</summary>
    static IEnumerable<object> OrderDetailRows() {
      return Enumerable.Range(0, 60).Select(i => new SilverlightApplication1.Order_Detail {
        OrderID = 10248 + i / 5, ProductID = 1 + i % 5, UnitPrice = 10m + i, Quantity = (short)(1 + i), Discount = 0f
      });
    }

    /// <summary>DFSilverlightApp: three employees and 50 orders (OrderID 1 to 50), taken in turn by the employees.</summary>
    static IEnumerable<object> EmployeeAndOrderRows() {
      var employees = new[] { "Davolio", "Fuller", "Leverling" }.Select((n, i) => new DevForceSilverlightApp.Employee { EmployeeID = i + 1, LastName = n, FirstName = "E" + (i + 1) }).ToList();
      var orders = Enumerable.Range(1, 50).Select(i => new DevForceSilverlightApp.Order { OrderID = i, EmployeeID = 1 + i % 3, ShipCity = "City " + i });
      return employees.Cast<object>().Concat(orders);
    }
  }
}
