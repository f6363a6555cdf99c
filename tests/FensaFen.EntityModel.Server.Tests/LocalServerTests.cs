using System;
using System.Linq;
using DALModel;
using FensaFen.Core.Composition;
using Xunit;
using Xunit.Abstractions;

namespace FensaFen.EntityModel.Server.Tests {
  public class LocalServerTests {
    ITestOutputHelper _out;
    public LocalServerTests(ITestOutputHelper o) { _out = o; }
    [Fact]
    public void Explore() {
      FensaFen.Tests.LicenseState.SetLicensed();
      try {
      var em = new NorthwindIBEntities(true, null, EntityServiceOption.UseLocalService, CompositionContext.Fake.Name);
      var order = new Order { ShipCity = "Oslo", ShipName = "A" };
      em.AddEntity(order);
      _out.WriteLine("temp id " + order.OrderID);
      var d = new OrderDetail { ProductID = 5, Quantity = 2, UnitPrice = 3m };
      order.OrderDetails.Add(d);
      var sr = em.SaveChanges();
      _out.WriteLine("saved " + sr.Ok + " " + order.OrderID + " " + d.OrderID + " " + order.EntityAspect.EntityState);
      var em2 = new NorthwindIBEntities(true, null, EntityServiceOption.UseLocalService, CompositionContext.Fake.Name);
      var orders = em2.Orders.Where(o => o.ShipCity == "Oslo").OrderBy(o => o.ShipName).Include("OrderDetails").ToList();
      _out.WriteLine("q " + orders.Count + " " + orders[0].OrderDetails.Count);
      } catch (Exception e) { _out.WriteLine(e.ToString()); throw; }
    }
  }
}
