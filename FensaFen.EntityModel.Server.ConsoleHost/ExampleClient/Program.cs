using System;
using System.Linq;
using DALModel;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.ExampleClient {
  /// <summary>
  /// Connects to the running console host, logs in, queries, saves an order with its details,
  /// calls a server method and reads back what it saved. The orders live in the server's fake
  /// backing store, which the fake composition context selects.
  /// </summary>
  public static class Program {
    public static int Main() {
      NorthwindIBEntities em;
      try {
        // Without a licence key the model's manager or the server's login refuses with the licence error.
        em = new NorthwindIBEntities(false, null, EntityServiceOption.UseDistributedService, CompositionContext.Fake.Name);
        em.Connect();
        Console.WriteLine("Connected.");
        em.Login(new LoginCredential("demo", "demo", null));
        Console.WriteLine("Logged in as " + em.Principal.Identity.Name + ".");
      } catch (Exception e) {
        Console.WriteLine("Login failed: " + e.Message);
        return 1;
      }

      var oslo = em.Orders.Where(o => o.ShipCity == "Oslo").OrderBy(o => o.ShipName).ToList();
      Console.WriteLine("Orders shipped to Oslo: " + oslo.Count + ".");

      var order = new Order { ShipCity = "Oslo", ShipName = "Example " + DateTime.Now.ToString("HHmmss"), OrderDate = DateTime.Today };
      em.AddEntity(order);
      order.OrderDetails.Add(new OrderDetail { ProductID = 11, Quantity = 3, UnitPrice = 14m });
      order.OrderDetails.Add(new OrderDetail { ProductID = 42, Quantity = 1, UnitPrice = 9.8m });
      var tempId = order.OrderID;
      em.SaveChanges();
      Console.WriteLine("Saved order " + order.OrderID + " (temporary id " + tempId + ") with " + order.OrderDetails.Count + " details.");

      // A server method: the fake backing store hands back its whole cache.
      var store = EntityServerFakeBackingStore.Remote.GetInstance(CompositionContext.Fake.Name);
      var copy = new NorthwindIBEntities(false, null, EntityServiceOption.UseDistributedService, CompositionContext.Fake.Name);
      copy.CacheStateManager.RestoreCacheState(store.GetEntityCacheState());
      Console.WriteLine("The server's store holds " + copy.FindEntities<Order>(EntityState.AllButDetached).Count() + " orders.");

      var reader = new NorthwindIBEntities(true, null, EntityServiceOption.UseDistributedService, CompositionContext.Fake.Name);
      var saved = reader.Orders.Where(o => o.OrderID == order.OrderID).Include("OrderDetails").Single();
      Console.WriteLine("Read back order " + saved.OrderID + " '" + saved.ShipName + "': "
        + string.Join(", ", saved.OrderDetails.OrderBy(d => d.ProductID).Select(d => d.Quantity + " x product " + d.ProductID)) + ".");
      return 0;
    }
  }
}
