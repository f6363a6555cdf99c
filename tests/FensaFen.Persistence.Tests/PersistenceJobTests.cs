using System;
using System.ComponentModel;
using System.Linq;
using FensaFen.Persistence.Rdb;
using Xunit;

namespace FensaFen.Persistence.Tests {
  /// <summary>
  /// The jobs of the classic persistence stack through an in-process (local) PersistenceManager over
  /// PostgreSQL. The tests share the database and the stand-in's anonymous session, so they run one at a time.
  /// </summary>
  [Collection("Database")]
  public class PersistenceJobTests {
    public PersistenceJobTests() {
      TestSupport.CreateSchema();
    }

    private static PersistenceManager LoggedIn(Guid pCompany) {
      var pm = new PersistenceManager(true, null, PersistenceServiceOption.UseLocalService);
      var bundle = pm.Login(new LoginCredential("user", "password", "domain"));
      Assert.NotNull(bundle);
      pm.SetSubscriberCompanyId(pCompany);
      return pm;
    }

    [Fact]
    public void FetchByQueryWithCriteriaAndOrderAndNavigate() {
      var pm = LoggedIn(TestSupport.CompanyA);
      var query = new EntityQuery(typeof(Customer), Customer.NameEntityColumn, EntityQueryOp.StartsWith, "A");
      query.AddClause(Customer.NameEntityColumn, EntityQueryOp.EndsWith, "a");
      query.AddOperator(EntityBooleanOp.Or);
      query.AddOrderBy(Customer.NameEntityColumn, ListSortDirection.Descending);
      var customers = pm.GetEntities<Customer>(query);
      Assert.Equal(new[] { "Beta", "Alpha" }, customers.Select(c => c.Name).ToArray());

      var orders = customers.Single(c => c.Name == "Alpha").Orders;
      Assert.Equal(new[] { 10, 11 }, orders.Select(o => o.Id).OrderBy(i => i).ToArray());
      Assert.Equal("Beta", pm.GetEntity<Order>(new PrimaryKey(typeof(Order), 12)).Customer.Name);
    }
  }

  [CollectionDefinition("Database", DisableParallelization = true)]
  public class DatabaseCollection { }
}
