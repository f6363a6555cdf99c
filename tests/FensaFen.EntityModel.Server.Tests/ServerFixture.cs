using System;
using System.Linq;
using System.Security.Principal;
using DALModel;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.Server.Tests {
  /// <summary>
  /// The EntityService, started as the console host starts it, on 127.0.0.1 (App.config); the
  /// tests reach it over WCF, through the fake data source (the fake composition context).
  /// </summary>
  public class ServerFixture : IDisposable {
    public ServerFixture() {
      FensaFen.Tests.LicenseState.SetLicensed();
      // The probe leaves out assemblies named FensaFen.*, so this one (its query methods and known
      // types) is added as an application adds a catalog of its own.
      CompositionHost.Add(new System.ComponentModel.Composition.Hosting.AssemblyCatalog(typeof(ServerFixture).Assembly));
      EntityServiceController.Start(false);
    }

    public void Dispose() {
      EntityServiceController.Stop();
    }

    public static NorthwindIBEntities NewRemoteManager() {
      return new NorthwindIBEntities(true, null, EntityServiceOption.UseDistributedService, CompositionContext.Fake.Name);
    }
  }

  [Xunit.CollectionDefinition("Server")]
  public class ServerCollection : Xunit.ICollectionFixture<ServerFixture> {
  }

  /// <summary>A server method as an application writes one.</summary>
  public static class OrderStats {
    [AllowRpc]
    public static object CountOrdersShippedTo(IPrincipal principal, EntityManager manager, object[] args) {
      var city = (string)args[0];
      return new EntityQuery<Order>("Orders", manager).With(QueryStrategy.DataSourceOnly).Where(o => o.ShipCity == city).ToList().Count;
    }

    public static object NotRemote(IPrincipal principal, EntityManager manager, object[] args) {
      return null;
    }
  }
}
