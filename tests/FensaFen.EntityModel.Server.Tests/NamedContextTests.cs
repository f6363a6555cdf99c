using System.Linq;
using DALModel;
using FensaFen.Core.Composition;
using Xunit;

namespace FensaFen.EntityModel.Server.Tests {
  [Collection("Server")]
  public class NamedContextTests {
    [Fact]
    public void AManagerOnAContextRegisteredUnderItsOwnNameReachesTheServer() {
      // Registers the fake composition context under "x", the name both managers below pass as
      // their last argument.
      CompositionContext.Fake.WithName("x");
      var em = new NorthwindIBEntities(true, null, EntityServiceOption.UseDistributedService, "x");
      em.AddEntity(new Order { ShipCity = "Alta", ShipName = "Named" });
      Assert.True(em.SaveChanges().Ok);
      // A new manager has an empty cache, so the order it finds must have come back from the
      // server.
      var stored = new NorthwindIBEntities(true, null, EntityServiceOption.UseDistributedService, "x")
        .Orders.Where(o => o.ShipCity == "Alta").ToList();
      Assert.Equal("Named", stored.Single().ShipName);
    }
  }
}
