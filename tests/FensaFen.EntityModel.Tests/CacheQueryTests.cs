using System;
using System.Linq;
using FensaFen.EntityModel.Tests.Model;
using FensaFen.Linq;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class CacheQueryTests {

    static EntityManager Fill(out Customer alpha, out Customer beta) {
      var em = TestEnv.NewManager();
      alpha = new Customer { Id = 1, Name = "Alpha" };
      beta = new Customer { Id = 2, Name = "Beta" };
      em.AttachEntities(new[] { alpha, beta });
      // Orders 1 to 5 have amounts 10 to 50. Even ids (2, 4) go to beta, odd ids (1, 3, 5) go to
      // alpha.
      for (int i = 1; i <= 5; i++) {
        em.AttachEntity(new Order { Id = i, CustomerId = i % 2 == 0 ? 2 : 1, Amount = i * 10 });
      }
      return em;
    }

    [Fact]
    public void LinqQueryFiltersOrdersAndPagesTheCacheAndNavigationFollowsRelations() {
      Customer alpha, beta;
      var em = Fill(out alpha, out beta);
      var orders = new EntityQuery<Order>("Orders", em).With(QueryStrategy.CacheOnly);

      // Over 15 leaves 20 to 50, in descending order.
      var amounts = orders.Where(o => o.Amount > 15).OrderByDescending(o => o.Amount).Execute().Select(o => o.Amount);
      Assert.Equal(new decimal[] { 50, 40, 30, 20 }, amounts);
      // Sorted by amount, skipping 1 and taking 2 gives ids 2 and 3.
      var page = orders.OrderBy(o => o.Amount).Skip(1).Take(2).Execute().Select(o => o.Id);
      Assert.Equal(new[] { 2, 3 }, page);
      // cache queries compare strings as the data source would (case-insensitively by default)
      Assert.Same(alpha, new EntityQuery<Customer>("Customers", em).With(QueryStrategy.CacheOnly).Where(c => c.Name == "ALPHA").Execute().Single());

      // Five orders at two per page make three pages, and the last holds one order.
      var pager = EntityQueryPager.Create(orders, new SortSelector(typeof(Order), "Amount"), 2);
      Assert.True(pager.MoveToFirstPage());
      Assert.Equal(new[] { 1, 2 }, pager.CurrentPageResults.Select(o => o.Id));
      Assert.True(pager.MoveToNextPage());
      Assert.Equal(new[] { 3, 4 }, pager.CurrentPageResults.Select(o => o.Id));

      var order1 = (Order)em.FindEntity(new EntityKey(typeof(Order), 1));
      Assert.Same(alpha, order1.Customer);
      Assert.Equal(new[] { 2, 4 }, beta.Orders.Select(o => o.Id).OrderBy(id => id));
      // Setting the navigation property updates the foreign key and both customers' order lists.
      order1.Customer = beta;
      Assert.Equal(2, order1.CustomerId);
      Assert.Contains(order1, beta.Orders);
      Assert.DoesNotContain(order1, alpha.Orders);
    }

    [Fact]
    public void FilterWithTwoWhereClausesAppliesBothToNavigationCollections() {
      Customer alpha, beta;
      var em = Fill(out alpha, out beta);
      var filters = new EntityQueryFilterCollection();
      // Both clauses keep amounts 20, 30 and 40. That leaves alpha one order (30) and beta two
      // (20, 40), so only beta has more than one.
      filters.AddFilter<Order>(q => q.Where(o => o.Amount > 15).Where(o => o.Amount < 45));
      var customers = new EntityQuery<Customer>("Customers", em).With(QueryStrategy.CacheOnly)
        .Where(c => c.Orders.Count() > 1).Filter(filters);
      Assert.Equal(new[] { 2 }, customers.Execute().Select(c => c.Id));
    }

    [Fact]
    public void DefaultIfEmptyReturnsTheGivenDefaultValue() {
      Customer alpha, beta;
      var em = Fill(out alpha, out beta);
      var ids = (IEntityQuery<int>)new EntityQuery<Order>("Orders", em).With(QueryStrategy.CacheOnly)
        .Where(o => o.Amount > 100).Select(o => o.Id);
      Assert.Equal(new[] { -1 }, ids.DefaultIfEmpty(-1).Execute());
    }

    [Fact]
    public void PagerForgetsItsItemCountWhenTheManagerIsCleared() {
      Customer alpha, beta;
      var em = Fill(out alpha, out beta);
      var orders = new EntityQuery<Order>("Orders", em).With(QueryStrategy.CacheOnly);
      var pager = EntityQueryPager.Create(orders, new SortSelector(typeof(Order), "Amount"), 2);
      // Moving to the last page makes the pager count all five orders.
      Assert.True(pager.MoveToLastPage());
      Assert.Equal(5, pager.TotalItemCount);
      em.Clear();
      // After Clear the count is -1, meaning not yet known.
      Assert.Equal(-1, pager.TotalItemCount);
    }
  }
}
