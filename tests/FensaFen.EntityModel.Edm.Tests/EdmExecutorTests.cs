using System;
using System.Data.Entity.Core;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FensaFen.Core;
using System.Xml.Linq;
using FensaFen.Core.Composition;
using FensaFen.EntityModel.Edm.Tests.Shop;
using Xunit;

namespace FensaFen.EntityModel.Edm.Tests {
  public class EdmExecutorTests {
    [Fact]
    /// <summary>
    /// No store is served here: the real executor builds its ObjectContext over the model's
    /// metadata (EF6), finds the model assembly by its DataSourceKeyName, and stops where EF opens
    /// the store connection (nothing listens on 127.0.0.1).
    /// </summary>
    public void EdmQueryExecutorBuildsTheContextAndStopsAtTheStoreConnection() {
      FensaFen.Tests.LicenseState.SetLicensed();
      UdtMethodMapTests.ProbeTestAssembly();
      // The three metadata sections of the test model, as EF reads them from a connection string.
      var edmx = XElement.Load(EdmxTests.ShopEdmx);
      XNamespace ns = "http://schemas.microsoft.com/ado/2009/11/edmx";
      var runtime = edmx.Element(ns + "Runtime");
      var dir = Path.Combine(Path.GetTempPath(), "edm-shop");
      Directory.CreateDirectory(dir);
      var files = new[] { "ConceptualModels:csdl", "StorageModels:ssdl", "Mappings:msl" }.Select(s => {
        var file = Path.Combine(dir, "Shop." + s.Split(':')[1]);
        runtime.Element(ns + s.Split(':')[0]).Elements().First().Save(file);
        return file;
      }).ToList();
      var cs = "metadata=" + string.Join("|", files) + ";provider=System.Data.SqlClient;provider connection string=\"Data Source=127.0.0.1;Initial Catalog=Shop;User ID=shop;Password=shop;Connect Timeout=3\"";
      var key = new EdmKey("ShopEntities", cs, false, null);

      var em = new EntityManager(false, compositionContextName: CompositionContext.Default.Name);
      var query = new EntityQuery<Customer>("Customers", em).Where(c => c.Name == "Bob").With(QueryStrategy.DataSourceOnly);
      var ex = Record.Exception(() => new EdmQueryExecutor().Execute(query, key));
      Assert.IsType<EntityException>(ex);
      Assert.Contains("failed on Open", ex.Message);
      Assert.Equal(typeof(Customer).Assembly, key.ClientAssembly);
    }

    [Fact]
    public void ASaveReleasesTheSessionsPersistentConnectionForItsNextQuery() {
      var settings = FensaFenConfig.Instance.ObjectServer.ServerSettings;
      settings.UsePersistentDbConnectionPerSession = true;
      try {
        var bundle = new SessionBundle(Guid.NewGuid());
        SessionBundle.CurrentSessionBundle = bundle;
        var key = new EdmKey("ShopEntities", "", false, null);
        var pc = bundle.GetServerSessionInfo().PersistentConnectionMap.GetOrCreate(key.Name);
        pc.EntityConnection = new EntityConnection(EdmxTests.LoadShop().MetadataWorkspace, new SqlConnection());
        // A save works in a Server scope (EntityServer.SaveChanges), its context on the session's connection.
        using (new SessionScope(PersistentConnectionSessionType.Server)) {
          new EFContext(new ObjectContext(pc.EntityConnection), key).Dispose();
        }
        // The session's next query comes on another thread, in a Shared scope (EntityServer.Fetch).
        var query = Task.Run(() => {
          SessionBundle.CurrentSessionBundle = bundle;
          using (new SessionScope(PersistentConnectionSessionType.Shared)) {
            new EFContext(new ObjectContext(pc.EntityConnection), key).Dispose();
          }
        });
        Assert.True(query.Wait(5000));
      } finally {
        settings.UsePersistentDbConnectionPerSession = false;
        SessionBundle.CurrentSessionBundle = null;
      }
    }
  }
}
