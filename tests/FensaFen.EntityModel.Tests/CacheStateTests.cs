using System;
using System.IO;
using System.Linq;
using FensaFen.Core.Composition;
using FensaFen.EntityModel.Tests.Model;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class CacheStateTests {

    [Fact]
    public void CacheStateSavedToAStreamRestoresIntoAnotherManagerWithStatesAndOriginalValues() {
      var em = TestEnv.NewManager();
      var alpha = new Customer { Id = 1, Name = "Alpha" };
      em.AttachEntity(alpha);
      em.AttachEntity(new Order { Id = 7, CustomerId = 1, Amount = 70 });
      em.AddEntity(new Customer { Id = 2, Name = "New" });
      alpha.Name = "Changed";

      var stream = new MemoryStream();
      em.CacheStateManager.GetCacheState().Save(stream, false);
      // Save leaves the stream at its end, so it is rewound before the second manager restores
      // from it.
      stream.Position = 0;

      var em2 = TestEnv.NewManager();
      em2.CacheStateManager.RestoreCacheState(stream, RestoreStrategy.Normal);

      var alpha2 = (Customer)em2.FindEntity(new EntityKey(typeof(Customer), 1));
      // The restore builds new instances in the second manager rather than handing back the saved
      // ones.
      Assert.NotSame(alpha, alpha2);
      Assert.Equal("Changed", alpha2.Name);
      Assert.Equal(EntityState.Modified, alpha2.EntityAspect.EntityState);
      Assert.Equal(EntityState.Added, ((Customer)em2.FindEntity(new EntityKey(typeof(Customer), 2))).EntityAspect.EntityState);
      var order = (Order)em2.FindEntity(new EntityKey(typeof(Order), 7));
      Assert.Same(alpha2, order.Customer);
      // Rejecting changes brings back "Alpha", which shows the original values were carried along
      // with the current ones.
      alpha2.EntityAspect.RejectChanges();
      Assert.Equal("Alpha", alpha2.Name);
    }

    [Fact]
    public void FakeBackingStoreSavedToAStreamInXmlFormatRestoresWithTheSameFlag() {
      var em = TestEnv.NewManager();
      em.AttachEntity(new Customer { Id = 1, Name = "Alpha" });
      var store = EntityServerFakeBackingStore.Local.GetInstance(CompositionContext.Default.Name);
      store.Restore(em.CacheStateManager.GetCacheState());

      var stream = new MemoryStream();
      store.Save(stream, false);
      // The restore reads a fresh copy of the saved bytes, and passes false to match the false
      // given to Save.
      store.Restore(new MemoryStream(stream.ToArray()), useBinaryFormat: false);

      var em2 = TestEnv.NewManager();
      em2.CacheStateManager.RestoreCacheState(store.GetEntityCacheState());
      // The store is fetched by the default composition name, so it is removed once read.
      store.Remove();
      Assert.Equal("Alpha", ((Customer)em2.FindEntity(new EntityKey(typeof(Customer), 1))).Name);
    }
  }
}
