using System;
using FensaFen.EntityModel.Tests.Cascade;
using FensaFen.EntityModel.Tests.Model;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class NavigationTests {

    [Fact]
    public void NavigationWorksWhenTheManySideIsTouchedBeforeTheRelationsAreSetUp() {
      // a fresh domain: no model class has been touched yet, as at a program's start
      var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
      var domain = AppDomain.CreateDomain("order-first", null, setup);
      try {
        // The callback runs in the fresh domain and hands its result back as text.
        domain.DoCallBack(NavigateFromAnOrderTouchedFirst);
        // "True 1": the order finds its customer, and the customer lists one order.
        Assert.Equal("True 1", domain.GetData("result"));
      } finally {
        AppDomain.Unload(domain);
      }
    }

    static void NavigateFromAnOrderTouchedFirst() {
      var em = TestEnv.NewManager();
      // The order is touched and attached before its customer exists. Customer 7, attached later,
      // must still be linked both ways.
      var order = new Order { Id = 1, CustomerId = 7 };
      em.AttachEntity(order);
      var customer = new Customer { Id = 7 };
      em.AttachEntity(customer);
      string result;
      try {
        result = (order.Customer == customer) + " " + customer.Orders.Count;
      } catch (Exception ex) {
        result = ex.GetType().Name + ": " + ex.Message;
      }
      AppDomain.CurrentDomain.SetData("result", result);
    }

    [Fact]
    public void AListWithoutAReferenceTakesBackAnItemRemovedFromIt() {
      var customer = new Customer { Id = 1 };
      // The list is built from an array with no owning entity. Removing and re-adding the same
      // item must leave exactly one.
      var list = new RelatedEntityList<Customer>(new Customer[0]);
      list.Add(customer);
      list.Remove(customer);
      list.Add(customer);
      Assert.Equal(1, list.Count);
    }

    [Fact]
    public void NavigationWorksWhenARelationFieldIsTouchedBeforeAnyEntity() {
      var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
      var domain = AppDomain.CreateDomain("relation-first", null, setup);
      try {
        domain.DoCallBack(NavigateAfterARelationFieldIsTouchedFirst);
        // "2": both pages are found through the Folder relation.
        Assert.Equal("2", domain.GetData("result"));
      } finally {
        AppDomain.Unload(domain);
      }
    }

    static void NavigateAfterARelationFieldIsTouchedFirst() {
      string result;
      try {
        // the other relations class of this assembly is not touched by hand
        var relation = EntityRelations.FK_Order_Customer;
        var em = TestEnv.NewManager();
        var folder = new Folder { Id = 1 };
        em.AttachEntity(folder);
        em.AttachEntity(new Page { Id = 1, FolderId = 1 });
        em.AttachEntity(new Page { Id = 2, FolderId = 1 });
        result = folder.Pages.Count.ToString();
      } catch (Exception ex) {
        result = ex.GetType().Name + ": " + ex.Message;
      }
      AppDomain.CurrentDomain.SetData("result", result);
    }
  }
}
