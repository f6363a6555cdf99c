using System;
using System.Linq;
using DALModel;
using FensaFen.Core.Composition;
using Xunit;
using Xunit.Abstractions;

namespace FensaFen.EntityModel.Server.Tests {
  public class RemoteExplore {
    ITestOutputHelper _out;
    public RemoteExplore(ITestOutputHelper o) { _out = o; }
    [Fact]
    public void ExploreRemote() {
      FensaFen.Tests.LicenseState.SetLicensed();
      var cd = System.ServiceModel.Description.ContractDescription.GetContract(typeof(IEntityServerContract));
      var kt = cd.Operations.Find("SaveChanges").KnownTypes;
      _out.WriteLine("known " + kt.Count + " fake " + kt.Contains(typeof(FakeIdGenerator)) + " order " + kt.Contains(typeof(Order)));
      EntityServiceController.Start(false);
      try {
      try { var h = EntityServerController.Start("", CompositionContext.Fake.Name, "EntityServer+-IbFake-"); _out.WriteLine("started " + h.BaseAddresses.First()); h.Close(); } catch (Exception e) { _out.WriteLine("START " + e.InnerException); }
      var em0 = new EntityManager(true, null, EntityServiceOption.UseDistributedService);
      em0.Login(null); _out.WriteLine("default login ok " + em0.Principal.Identity.Name);
      var em = new NorthwindIBEntities(true, null, EntityServiceOption.UseDistributedService, CompositionContext.Fake.Name);
      var order = new Order { ShipCity = "Oslo", ShipName = "A" };
      em.AddEntity(order);
      var d = new OrderDetail { ProductID = 5, Quantity = 2, UnitPrice = 3m };
      order.OrderDetails.Add(d);
      try {
        var ser = new System.Runtime.Serialization.DataContractSerializer(typeof(SaveWorkState), "workState", "http://fensafen.com/EntityModel", kt, int.MaxValue, false, true, null, null);
        var ms = new System.IO.MemoryStream(); var w = System.Xml.XmlDictionaryWriter.CreateBinaryWriter(ms);
        ser.WriteObject(w, new SaveWorkState(em, null, null)); w.Flush(); _out.WriteLine("manual ser ok " + ms.Length);
        var ser2 = new System.Runtime.Serialization.DataContractSerializer(typeof(SaveWorkState), "workState", "http://fensafen.com/EntityModel", new System.Collections.Generic.List<Type>(), int.MaxValue, false, true, null, null);
        ms = new System.IO.MemoryStream(); w = System.Xml.XmlDictionaryWriter.CreateBinaryWriter(ms);
        ser2.WriteObject(w, new SaveWorkState(em, null, null)); w.Flush(); _out.WriteLine("manual ser no kt ok " + ms.Length);
      } catch (Exception e) { _out.WriteLine("manual " + e.Message); }
      var sr = em.SaveChanges();
      _out.WriteLine("saved " + sr.Ok + " " + order.OrderID + " " + d.OrderID + " " + order.EntityAspect.EntityState);
      var em2 = new NorthwindIBEntities(true, null, EntityServiceOption.UseDistributedService, CompositionContext.Fake.Name);
      var orders = em2.Orders.Where(o => o.ShipCity == "Oslo").OrderBy(o => o.ShipName).Include("OrderDetails").ToList();
      _out.WriteLine("q " + orders.Count + " " + orders[0].OrderDetails.Count);
      } catch (Exception e) { _out.WriteLine(e.ToString()); _out.WriteLine("INNER " + e.InnerException);
        var eml = new NorthwindIBEntities(true, null, EntityServiceOption.UseLocalService, CompositionContext.Fake.Name);
        _out.WriteLine("in store: " + eml.Orders.ToList().Count); throw; }
      finally { EntityServiceController.Stop(); }
    }
  }
}
