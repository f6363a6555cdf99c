using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.EntityModel.Tests.Model;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class EntityCacheTests {

    [Fact]
    public void AddAttachFindRemoveRejectAndEvents() {
      var em = TestEnv.NewManager();
      var changed = new List<EntityAction>();
      em.EntityChanged += (s, e) => changed.Add(e.Action);

      var c = new Customer { Id = 1, Name = "Alpha" };
      Assert.Equal(EntityState.Detached, c.EntityAspect.EntityState);
      em.AttachEntity(c);
      Assert.Equal(EntityState.Unchanged, c.EntityAspect.EntityState);
      Assert.Same(c, em.FindEntity(new EntityKey(typeof(Customer), 1)));

      c.Name = "Beta";
      Assert.Equal(EntityState.Modified, c.EntityAspect.EntityState);
      // The manager-level reject restores "Alpha" and clears the Modified state.
      em.RejectChanges();
      Assert.Equal("Alpha", c.Name);
      Assert.Equal(EntityState.Unchanged, c.EntityAspect.EntityState);

      var added = new Customer { Id = 2, Name = "Gamma" };
      em.AddEntity(added);
      Assert.Equal(EntityState.Added, added.EntityAspect.EntityState);
      Assert.True(em.HasChanges());
      // Removing an added entity detaches it, and its key no longer finds it.
      em.RemoveEntities(new object[] { added });
      Assert.Equal(EntityState.Detached, added.EntityAspect.EntityState);
      Assert.Null(em.FindEntity(new EntityKey(typeof(Customer), 2)));

      Assert.Contains(EntityAction.AddOnAttach, changed);
      Assert.Contains(EntityAction.Change, changed);
      Assert.Contains(EntityAction.Rollback, changed);
      Assert.Contains(EntityAction.Remove, changed);
    }

    [Fact]
    public void AListManagerFillsAListTypedToABaseOfItsEntityType() {
      var em = TestEnv.NewManager();
      em.AttachEntities(new[] { new Customer { Id = 1, Name = "Alpha" }, new Customer { Id = 2, Name = "Beta" } });
      var list = new List<Entity>();
      // The list is typed to Entity, a base of Customer. The filter keeps Id > 1, so of ids 1 and
      // 2 only 2 is filled.
      new EntityListManager<Customer>(em, c => c.Id > 1, null, list, true);
      Assert.Equal(new[] { 2 }, list.Cast<Customer>().Select(c => c.Id));
    }

    [Fact]
    public void ARequestAfterAFailedConnectIsNotLeftWaiting() {
      // Called for its setup only; the manager it returns is not used.
      TestEnv.NewManager();
      // no service is configured, so the connect fails as it starts
      var em = new EntityManager(new EntityManagerContext(false, null, EntityServiceOption.UseDistributedService));
      var connect = em.ConnectAsync(op => op.MarkErrorAsHandled());
      // Waits at most 100 × 50 ms = 5 s for the failed connect to complete.
      for (int i = 0; i < 100 && !connect.IsCompleted; i++) System.Threading.Thread.Sleep(50);
      Assert.True(connect.HasError);
      // the manager is disconnected, not left pending: a login is refused at once instead of
      // being queued behind a connect that will never finish
      Assert.Throws<InvalidOperationException>(() => em.LoginAsync(null, op => op.MarkErrorAsHandled()));
    }

    /// <summary>
    /// A plain class that does not derive from Entity; its key comes from the DataAnnotations Key
    /// attribute.
    /// </summary>
    public class PocoCustomer {
      [System.ComponentModel.DataAnnotations.Key]
      public Int32 Id { get; set; }
      public String Name { get; set; }
    }

    [Fact]
    public void ImportOverwritingAPocoEntityTakesTheOriginalValuesOfTheSource() {
      var em = TestEnv.NewManager();
      var target = new PocoCustomer { Id = 1, Name = "Alpha" };
      em.AttachEntity(target);
      var source = new PocoCustomer { Id = 1, Name = "Gamma" };
      // The source lives in a second manager, so its own original value stays "Gamma".
      TestEnv.NewManager().AttachEntity(source);
      var name = EntityAspect.Wrap(source).EntityMetadata.DataProperties["Name"];
      // Changed through its aspect, the source now holds "Delta" as current and "Gamma" as
      // original. The import must carry both.
      EntityAspect.Wrap(source).SetValueWithChangeNotification(name, "Delta");

      em.ImportEntities(new[] { source }, MergeStrategy.OverwriteChanges);
      Assert.Equal("Delta", target.Name);
      Assert.Equal("Gamma", EntityAspect.Wrap(target).GetValue(name, EntityVersion.Original));
    }
  }
}
