using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DALModel;
using FensaFen.Core.DomainServices;
using Xunit;

namespace FensaFen.EntityModel.Server.Tests {
  /// <summary>A plain object that a query method hands out.</summary>
  [DataContract]
  public class Memo : IKnownType {
    /// <summary>
    /// The data contract lets a query method return Memo values to the client.
    /// </summary>
    [DataMember]
    public string Text { get; set; }
  }

  /// <summary>Query methods of a server class, as an application writes them.</summary>
  [EnableClientAccess]
  public class OrderQueries {
    /// <summary>
    /// Found by its name; EntityQuery&lt;Order&gt;("OrdersWithFreightOver") below calls it with
    /// 50m.
    /// </summary>
    [Query]
    public IQueryable<Order> OrdersWithFreightOver(decimal freight) {
      // Further Where clauses from the client add to this filter.
      return new EntityQuery<Order>().Where(o => o.Freight > freight);
    }

    [Query]
    public IEnumerable<Memo> Memos() {
      return new[] { new Memo { Text = "call Ann" }, new Memo { Text = "ship Friday" } };
    }
  }

  [Collection("Server")]
  public class QueryAndDeleteTests {
    [Fact]
    public void DeletingAnOrderDeletesItsDetailsAndDeletingADetailLeavesItsOrder() {
      var em = ServerFixture.NewRemoteManager();
      var order = ServerTests.NewOrder(em, "Hamar", "A", 1, 2);
      var other = ServerTests.NewOrder(em, "Hamar", "B", 3, 4);
      em.SaveChanges();

      // Deleting one detail leaves its order Unchanged.
      other.OrderDetails.First().EntityAspect.Delete();
      Assert.Equal(EntityState.Unchanged, other.EntityAspect.EntityState);
      // The details are copied first, so they can still be checked after the order's delete.
      var details = order.OrderDetails.ToList();
      // Deleting the order also marks its details Deleted.
      order.EntityAspect.Delete();
      Assert.All(details, d => Assert.Equal(EntityState.Deleted, d.EntityAspect.EntityState));
      Assert.True(em.SaveChanges().Ok);

      // A new manager reads from the data source: only order B should remain, with one of its two
      // details.
      var stored = ServerFixture.NewRemoteManager().Orders.Where(o => o.ShipCity == "Hamar").Include("OrderDetails").ToList();
      Assert.Equal("B", stored.Single().ShipName);
      Assert.Single(stored.Single().OrderDetails);
    }

    [Fact]
    public void ANamedQueryReturnsItsRowsFromTheDataSource() {
      var em = ServerFixture.NewRemoteManager();
      // Freights of 5 and 80 sit on either side of the 50 that is passed below.
      ServerTests.NewOrder(em, "Moss", "Light").Freight = 5m;
      ServerTests.NewOrder(em, "Moss", "Heavy").Freight = 80m;
      em.SaveChanges();

      var query = new EntityQuery<Order>("OrdersWithFreightOver", ServerFixture.NewRemoteManager());
      query.AddParameter(50m);
      Assert.Equal(new[] { "Heavy" }, query.Where(o => o.ShipCity == "Moss").ToList().Select(o => o.ShipName));
    }

    [Fact]
    public void ANamedQueryOverPlainObjectsReturnsThem() {
      var memos = new EntityQuery<Memo>("Memos", ServerFixture.NewRemoteManager()).ToList();
      Assert.Equal(new[] { "call Ann", "ship Friday" }, memos.Select(m => m.Text));
    }
  }
}
