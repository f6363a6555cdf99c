using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Security;
using System.Security.Principal;
using FensaFen.Core.Composition;
using FensaFen.Core.DomainServices;
using FensaFen.EntityModel.Edm.Tests.Shop;
using Xunit;

namespace FensaFen.EntityModel.Edm.Tests {

  /// <summary>A user-defined server class, as an application writes it.</summary>
  [EnableClientAccess]
  public class ShopService {
    [Query]
    public IEnumerable<Customer> TopCustomers() {
      return new[] { new Customer { Id = 7, Name = "Top" } };
    }

    public IQueryable<Order> GetBigOrders(decimal minimum) {
      return new[] { new Order { Id = 1, Total = minimum + 1 } }.AsQueryable();
    }

    [AllowRpc]
    public static object Ping(IPrincipal principal, EntityManager manager, object[] args) {
      return "pong " + args[0];
    }

    public static object NotRemote(IPrincipal principal, EntityManager manager, object[] args) {
      return null;
    }
  }

  /// <summary>A server class whose Add... method with two parameters is not a save method.</summary>
  [EnableClientAccess]
  public class OrderNoteService {
    public void AddOrder(Order order) { }

    public void AddNote(Order order, Order replyTo) { }
  }

  public class UdtMethodMapTests {
    /// <summary>
    /// The probe leaves out assemblies named FensaFen.*, so this one is added as an application
    /// adds a catalog of its own.
    /// </summary>
    internal static void ProbeTestAssembly() {
      if (!CompositionHost.Instance.ProbeAssemblies.Contains(typeof(ShopService).Assembly)) {
        CompositionHost.Add(new AssemblyCatalog(typeof(ShopService).Assembly));
      }
    }

    [Fact]
    public void FindsQueryMethodsAndAllowRpcMethodsOfEnableClientAccessClasses() {
      ProbeTestAssembly();
      var top = UdtMethodMap.GetUdtQueryMethod("TopCustomers", typeof(Customer), new EntityQueryParameter[0]);
      Assert.Equal("Top", top.Execute(new object[0]).Cast<Customer>().Single().Name);

      // A Get... method is offered under its name less the prefix, with its parameters.
      var big = UdtMethodMap.GetUdtQueryMethod("BigOrders", typeof(Order), new[] { new EntityQueryParameter(5m) });
      Assert.Equal("GetBigOrders", big.Method.Name);

      // The client names the type as "Type, Assembly".
      var typeName = typeof(ShopService).FullName + ", " + typeof(ShopService).Assembly.GetName().Name;
      var rsm = UdtMethodMap.GetRsmMethod(typeName, "Ping");
      Assert.Equal("pong 1", rsm.Execute(null, null, new object[] { 1 }));
      Assert.Throws<SecurityException>(() => UdtMethodMap.GetRsmMethod(typeName, "NotRemote"));
    }

    [Fact]
    public void AnInsertNamedMethodWithTwoParametersIsNoSaveMethod() {
      ProbeTestAssembly();
      var group = UdtMethodMap.GetUdtSaveMethodGroup(typeof(Order));
      Assert.Equal("AddOrder", group.UdtInsertMethod.Method.Name);
    }
  }
}
