using System;
using System.Linq;
using FensaFen.EntityModel.Tests.Model;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class EntityStateRuleTests {

    [Fact]
    public void AttachIsRefusedForAnotherManagersEntityAndForStatesOtherThanAddedModifiedUnchanged() {
      var em1 = TestEnv.NewManager();
      var em2 = TestEnv.NewManager();
      var c = new Customer { Id = 1 };
      em1.AttachEntity(c);
      Assert.Throws<ArgumentException>(() => em2.AttachEntity(c));
      // Deleted is not one of the states an attach accepts.
      Assert.Throws<ArgumentException>(() => em2.AttachEntity(new Customer { Id = 2 }, EntityState.Deleted));
      em1.AttachEntity(c);   // attaching again to its own manager does nothing
      Assert.Equal(EntityState.Unchanged, c.EntityAspect.EntityState);
    }

    [Fact]
    public void DeleteMarksOrDropsAndRejectOrAcceptSettlesIt() {
      var em = TestEnv.NewManager();
      var alpha = new Customer { Id = 1, Name = "Alpha" };
      var order = new Order { Id = 5, CustomerId = 1, Amount = 1 };
      em.AttachEntities(new object[] { alpha, order });
      var added = new Order { Id = 6, CustomerId = 1 };
      em.AddEntity(added);

      added.EntityAspect.Delete();                 // an added entity just leaves the cache
      Assert.Equal(EntityState.Detached, added.EntityAspect.EntityState);

      order.EntityAspect.Delete();
      Assert.Equal(EntityState.Deleted, order.EntityAspect.EntityState);
      // A deleted order drops out of its customer's Orders.
      Assert.DoesNotContain(order, alpha.Orders);
      Assert.Null(em.FindEntity(new EntityKey(typeof(Order), 5)));
      // The second argument includes deleted entities, so the deleted order is still found.
      Assert.Same(order, em.FindEntity(new EntityKey(typeof(Order), 5), true));

      em.RejectChanges();                          // undelete: back, unchanged and related again
      Assert.Equal(EntityState.Unchanged, order.EntityAspect.EntityState);
      Assert.Contains(order, alpha.Orders);

      // Deleted again so that AcceptChanges has a deletion to settle.
      order.EntityAspect.Delete();
      em.AcceptChanges();                          // a deleted entity that is accepted is gone
      Assert.Equal(EntityState.Detached, order.EntityAspect.EntityState);
      Assert.Null(em.FindEntity(new EntityKey(typeof(Order), 5), true));
      Assert.False(em.HasChanges());
    }
  }
}
