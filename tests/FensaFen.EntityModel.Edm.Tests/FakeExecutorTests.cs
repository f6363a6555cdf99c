using System.Linq;
using FensaFen.Core.Composition;
using FensaFen.EntityModel.Edm.Tests.Shop;
using Xunit;

namespace FensaFen.EntityModel.Edm.Tests {
  public class FakeExecutorTests {
    [Fact]
    public void FakeExecutorsAnswerAQueryAndApplyASaveAgainstTheBackingStore() {
      // Licence and test assembly probing are set up before the fake composition context is used.
      FensaFen.Tests.LicenseState.SetLicensed();
      UdtMethodMapTests.ProbeTestAssembly();
      var fake = CompositionContext.Fake;
      var store = (EntityServerFakeBackingStore.Local)fake.GetFakeBackingStore(false);
      // The backing store is shared static state, so it is emptied before seeding.
      store.Clear();
      // Seeded entities go in through the store's own manager, not the client's.
      var seed = ((EntityServerFakeBackingStore.AsyncBackingStore)store).EntityManager;
      seed.AttachEntity(new Customer { Id = 1, Name = "Ann" });
      seed.AttachEntity(new Customer { Id = 2, Name = "Bob" });

      var em = new EntityManager(false, compositionContextName: fake.Name);
      var queryExecutor = new EdmQueryExecutorFake();
      queryExecutor.Initialize(fake);
      // A query reaches the server with the strategy the client gave it.
      var query = new EntityQuery<Customer>("Customers", em).Where(c => c.Name == "Bob").With(QueryStrategy.DataSourceOnly);
      var bob = queryExecutor.Execute(query, null).GetEntities().Cast<Customer>().Single();
      Assert.Equal(2, bob.Id);

      // Cy is only pending in em until the save below.
      em.AddEntity(new Customer { Id = 3, Name = "Cy" });
      var resolver = em.DataSourceResolver;
      // The server works on a copy of the work state, as EntityServer.SaveChanges makes it.
      var workState = new SaveWorkState(em, null, null).DeepClone();
      new EdmSaveExecutorFake().Save(resolver, resolver.GetDataSourceKey(typeof(Customer)), workState);

      var all = new EntityQuery<Customer>("Customers", em).With(QueryStrategy.DataSourceOnly);
      // Cy appears beside the seeded customers only if the save reached the backing store.
      Assert.Equal(new[] { "Ann", "Bob", "Cy" },
        queryExecutor.Execute(all, null).GetEntities().Cast<Customer>().Select(c => c.Name).OrderBy(n => n));
    }
  }
}
