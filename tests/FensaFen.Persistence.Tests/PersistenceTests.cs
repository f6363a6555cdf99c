/*
 * Runs the classic persistence stack through in-process PersistenceManagers against PostgreSQL,
 * whose schema and seed rows TestSupport.CreateSchema lays down before each test, since xUnit
 * builds a new instance per test. Covered jobs: login, query fetches, pass-through SQL and paging,
 * saves with temporary id fixup, concurrency, subscriber-company scoping, logging, server methods,
 * checkpoints, entity-set files and subquery processing. LoggedIn logs in and sets the subscriber
 * company, which then scopes every fetch and save of that manager. Some tests wrap their work in
 * TestSupport.Licensed; the last test shows BeginCheckpoint refused without it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using FensaFen.Persistence.Rdb;
using FensaFen.Util;
using Xunit;

namespace FensaFen.Persistence.Tests {
  /// <summary>
  /// The jobs of the classic persistence stack through an in-process (local) PersistenceManager over
  /// PostgreSQL. The tests share the database and the stand-in's anonymous session, so they run one at a time.
  /// </summary>
  [Collection("Database")]
  public class PersistenceTests {
    public PersistenceTests() {
      TestSupport.CreateSchema();
    }

    /// <summary>
    /// The company id set after login scopes this manager's later fetches and saves, as
    /// SubscriberCompanyScopesTheFetch shows.
    /// </summary>
    internal static PersistenceManager LoggedIn(Guid pCompany, PersistenceServiceOption pOption = PersistenceServiceOption.UseLocalService) {
      var pm = new PersistenceManager(true, null, pOption);
      Assert.NotNull(pm.Login(new LoginCredential("user", "password", "domain")));
      pm.SetSubscriberCompanyId(pCompany);
      return pm;
    }

    [Fact]
    public void ConnectLoginAnonymouslyAndLogout() {
      var pm = new PersistenceManager(true, null, PersistenceServiceOption.UseLocalService);
      Assert.True(pm.IsConnected);
      var bundle = pm.Login(new LoginCredential("user", "password", "domain"));
      Assert.NotNull(bundle);
      // No login manager is configured: the server hands out an anonymous session.
      Assert.False(bundle.IsAuthenticated);
      // An anonymous session does not count as logged in.
      Assert.False(pm.IsLoggedIn);
      pm.Logout();
    }

    [Fact]
    public void FetchByQueryWithCriteriaAndOrderAndNavigate() {
      var pm = LoggedIn(TestSupport.CompanyA);
      // The query starts as Name starts with "A". AddClause adds Name ends with "a", and Or joins
      // the two clauses. Alpha and Beta match; Gamma would match by its ending but belongs to
      // company B.
      var query = new EntityQuery(typeof(Customer), Customer.NameEntityColumn, EntityQueryOp.StartsWith, "A");
      query.AddClause(Customer.NameEntityColumn, EntityQueryOp.EndsWith, "a");
      query.AddOperator(EntityBooleanOp.Or);
      // Descending by name puts Beta before Alpha.
      query.AddOrderBy(Customer.NameEntityColumn, ListSortDirection.Descending);
      var customers = pm.GetEntities<Customer>(query);
      Assert.Equal(new[] { "Beta", "Alpha" }, customers.Select(c => c.Name).ToArray());

      // Navigating from a fetched customer gives Alpha's orders 10 and 11, sorted here so the
      // navigation's order is not relied on.
      var orders = customers.Single(c => c.Name == "Alpha").Orders;
      Assert.Equal(new[] { 10, 11 }, orders.Select(o => o.Id).OrderBy(i => i).ToArray());
      // Order 12 navigates back to its customer, Beta.
      Assert.Equal("Beta", pm.GetEntity<Order>(new PrimaryKey(typeof(Order), 12)).Customer.Name);
    }

    [Fact]
    public void FetchByTypeByPassThroughSqlAndPaged() {
      var pm = LoggedIn(TestSupport.CompanyA);
      // A query with only a type fetches all three of company A's orders.
      Assert.Equal(3, pm.GetEntities<Order>(new EntityQuery(typeof(Order))).Count);

      // The quoted identifiers keep PostgreSQL from folding the mixed-case names to lower case;
      // only order 11 has an Amount above 6.
      var sql = new PassthruRdbQuery(typeof(Order), "select \"Id\", \"CustomerId\", \"Amount\" from \"Order\" where \"Amount\" > 6");
      Assert.Equal(new[] { 11 }, pm.GetEntities<Order>(sql).Select(o => o.Id).ToArray());

      var ordered = new EntityQuery(typeof(Order));
      ordered.AddOrderBy(Order.IdEntityColumn);
      var pageSize = PagedRdbQuery.DefaultPageSize;
      // DefaultPageSize is static and shared, so the old value is kept and restored in finally.
      // With a size of 2, the three orders span two pages.
      PagedRdbQuery.DefaultPageSize = 2;
      try {
        var paged = new PagedRdbQuery(ordered);
        // Page 1 holds orders 10 and 11.
        Assert.Equal(new[] { 10, 11 }, pm.GetEntities<Order>(paged).Select(o => o.Id).ToArray());
        paged.NextPage();
        // Pages overlap by their boundary row.
        Assert.Equal(new[] { 11, 12 }, pm.GetEntities<Order>(paged).Select(o => o.Id).ToArray());
      } finally {
        PagedRdbQuery.DefaultPageSize = pageSize;
      }
    }

    [Fact]
    public void SaveInsertsUpdatesAndDeletesWithTempIdFixupAndAuditColumns() {
      var pm = LoggedIn(TestSupport.CompanyA);
      var delta = pm.CreateEntity<Customer>();
      // GenerateId gives a negative temporary id, which the save replaces.
      pm.GenerateId(delta, Customer.IdEntityColumn);
      delta.Name = "Delta";
      pm.AddEntity(delta);
      var order = pm.CreateEntity<Order>();
      pm.GenerateId(order, Order.IdEntityColumn);
      // The foreign key copies the temporary id now; the save must fix it up to the real one, as
      // checked below.
      order.CustomerId = delta.Id;
      order.Amount = 3m;
      pm.AddEntity(order);
      Assert.True(delta.Id < 0);
      // The same save updates Alpha and deletes order 12, so one SaveChanges covers insert, update
      // and delete.
      pm.GetEntity<Customer>(new PrimaryKey(typeof(Customer), 1)).Name = "Alpha2";
      pm.GetEntity<Order>(new PrimaryKey(typeof(Order), 12)).Delete();

      Assert.True(pm.SaveChanges().Ok);

      // The customer now has a real id of at least 100, and the order's foreign key followed it.
      Assert.True(delta.Id >= 100);
      Assert.Equal(delta.Id, order.CustomerId);
      Assert.Equal("Delta", TestSupport.Scalar("select \"Name\" from \"Customer\" where \"Id\" = @p0", delta.Id));
      // The save wrote the logged-in subscriber company and both timestamps, none of which the
      // test set.
      Assert.Equal(TestSupport.CompanyA, TestSupport.Scalar("select \"SubscriberCompanyID\" from \"Customer\" where \"Id\" = @p0", delta.Id));
      Assert.IsType<DateTime>(TestSupport.Scalar("select \"CrtnTs\" from \"Customer\" where \"Id\" = @p0", delta.Id));
      Assert.IsType<DateTime>(TestSupport.Scalar("select \"ModTs\" from \"Customer\" where \"Id\" = 1"));
      Assert.Equal("Alpha2", TestSupport.Scalar("select \"Name\" from \"Customer\" where \"Id\" = 1"));
      // PostgreSQL's count returns bigint, read back as a long, hence 0L.
      Assert.Equal(0L, TestSupport.Scalar("select count(*) from \"Order\" where \"Id\" = 12"));
    }

    [Fact]
    public void ConcurrencyConflictIsReportedAndTheSaveRolledBack() {
      var pm = LoggedIn(TestSupport.CompanyA);
      var beta = pm.GetEntity<Customer>(new PrimaryKey(typeof(Customer), 2));
      // A delete is queued with the update so the rollback shows on it.
      pm.GetEntity<Order>(new PrimaryKey(typeof(Order), 12)).Delete();
      // Another user moves Beta to company B: the update, scoped to company A, finds no row.
      TestSupport.Execute("update \"Customer\" set \"SubscriberCompanyID\" = @p0 where \"Id\" = 2", TestSupport.CompanyB);
      beta.Name = "Beta2";

      var e = Assert.Throws<PersistenceManagerSaveException>(() => pm.SaveChanges());
      Assert.Equal(PersistenceFailure.Concurrency, e.FailureType);
      // The failing entity carries the error text in RowError.
      Assert.Contains("Concurrency violation", beta.RowError);
      // Order 12's delete was rolled back with the rest of the save, so all three orders remain.
      Assert.Equal(3L, TestSupport.Scalar("select count(*) from \"Order\""));
    }

    [Fact]
    public void DeletesGoOnPastARowAnotherUserDeletedFirst() {
      var pm = LoggedIn(TestSupport.CompanyA);
      var ordered = new EntityQuery(typeof(Order));
      ordered.AddOrderBy(Order.IdEntityColumn);
      // Marks all three orders deleted in the cache; nothing reaches the database until
      // SaveChanges.
      foreach (var order in pm.GetEntities<Order>(ordered).ToArray()) order.Delete();
      // Another user has deleted the first of them already.
      TestSupport.Execute("delete from \"Order\" where \"Id\" = 10");

      // The delete of order 10 finds no row, yet the save succeeds and the other deletes still
      // run.
      Assert.True(pm.SaveChanges().Ok);
      Assert.Equal(0L, TestSupport.Scalar("select count(*) from \"Order\""));
    }

    [Fact]
    public void SubscriberCompanyScopesTheFetch() {
      // Each LoggedIn manager sees only its company's customers: Alpha and Beta for A, Gamma for
      // B.
      Assert.Equal(new[] { "Alpha", "Beta" }, LoggedIn(TestSupport.CompanyA).GetEntities<Customer>(new EntityQuery(typeof(Customer)))
        .Select(c => c.Name).OrderBy(n => n).ToArray());
      Assert.Equal(new[] { "Gamma" }, LoggedIn(TestSupport.CompanyB).GetEntities<Customer>(new EntityQuery(typeof(Customer)))
        .Select(c => c.Name).ToArray());
    }

    [Fact]
    public void ACallerClauseOnTheSubscriberCompanyStillScopesTheFetch() {
      var pm = LoggedIn(TestSupport.CompanyA);
      // A clause asking for other companies' rows still gets company A's scope, so nothing comes
      // back.
      Assert.Empty(pm.GetEntities<Customer>(new EntityQuery(typeof(Customer), Customer.SubscriberCompanyIDEntityColumn, EntityQueryOp.NE, TestSupport.CompanyA)));
      // The filter is Name is Gamma or company is A. The Gamma branch would reach company B, but
      // the scope still limits the result to Alpha and Beta.
      var query = new EntityQuery(typeof(Customer), Customer.NameEntityColumn, EntityQueryOp.EQ, "Gamma");
      query.AddClause(Customer.SubscriberCompanyIDEntityColumn, EntityQueryOp.EQ, TestSupport.CompanyA);
      query.AddOperator(EntityBooleanOp.Or);
      Assert.Equal(new[] { "Alpha", "Beta" }, pm.GetEntities<Customer>(query).Select(c => c.Name).OrderBy(n => n).ToArray());
      // A clause that agrees with the scope gives the same two customers.
      Assert.Equal(2, pm.GetEntities<Customer>(new EntityQuery(typeof(Customer), Customer.SubscriberCompanyIDEntityColumn, EntityQueryOp.EQ, TestSupport.CompanyA)).Count);
    }

    [Fact]
    public void LogCommentRecordsThroughTheSessionLayer() {
      // The memory appender keeps the log events so the rendered line can be read back.
      var appender = new log4net.Appender.MemoryAppender();
      log4net.Config.BasicConfigurator.Configure(appender);
      // A fresh Guid makes the logged line easy to pick out from the others.
      var assignment = Guid.NewGuid();
      LoggedIn(TestSupport.CompanyB).LogComment(assignment, Guid.Empty, "called the customer", true);
      var line = appender.GetEvents().Select(e => e.RenderedMessage).Single(m => m.Contains(assignment.ToString()));
      // The session layer adds the session's subscriber company to the line.
      Assert.Contains(TestSupport.CompanyB.ToString(), line);
      Assert.Contains("called the customer", line);
    }

    [Fact]
    public void InvokeServerMethodRunsOnlyAllowRpcMethods() {
      using (TestSupport.Licensed()) {
        var pm = LoggedIn(TestSupport.CompanyA);
        // The server method's manager is scoped like the caller's, so it counts Alpha and Beta but
        // not Gamma.
        Assert.Equal(2, pm.InvokeServerMethod(new ServerRpcPersistenceDelegate(ServerMethods.CountCustomers)));
        var e = Assert.ThrowsAny<Exception>(() => pm.InvokeServerMethod(new ServerRpcPersistenceDelegate(ServerMethods.NotAllowed)));
        // ToString includes inner exceptions, so the attribute name is found wherever in the chain
        // it is reported.
        Assert.Contains("AllowRpcAttribute", e.ToString());
      }
    }

    [Fact]
    public void CheckpointRollbackUndoesChanges() {
      using (TestSupport.Licensed()) {
        var pm = LoggedIn(TestSupport.CompanyA);
        var alpha = pm.GetEntity<Customer>(new PrimaryKey(typeof(Customer), 1));
        // RollbackCheckpoint undoes everything after this point: the rename and the added order
        // both go, leaving no changes.
        pm.BeginCheckpoint();
        alpha.Name = "Changed";
        var added = pm.CreateEntity<Order>();
        pm.GenerateId(added, Order.IdEntityColumn);
        added.CustomerId = 1;
        pm.AddEntity(added);
        pm.RollbackCheckpoint();
        Assert.Equal("Alpha", alpha.Name);
        Assert.False(pm.HasChanges());
      }
    }

    [Fact]
    public void EntitySetRoundTripsTheCacheThroughAFile() {
      using (TestSupport.Licensed()) {
        var pm = LoggedIn(TestSupport.CompanyA);
        // The first customer is renamed but not saved, so the written set holds a pending change.
        pm.GetEntities<Customer>(new EntityQuery(typeof(Customer)))[0].Name = "Offline";
        var file = Path.Combine(Path.GetTempPath(), "entityset-" + Guid.NewGuid().ToString("N") + ".bin");
        pm.SaveEntitySet(file);

        // A second manager, never logged in, loads the file; CacheOnly reads it without the
        // database.
        var restored = new PersistenceManager(false, null, PersistenceServiceOption.UseLocalService);
        restored.RestoreEntitySet(file);
        var names = restored.GetEntities<Customer>(new EntityQuery(typeof(Customer)), QueryStrategy.CacheOnly).Select(c => c.Name).ToArray();
        Assert.Contains("Offline", names);
        // Both company A customers came through, and the rename is still a change to save.
        Assert.Equal(2, names.Length);
        Assert.True(restored.HasChanges());
      }
    }

    [Fact]
    public void AreRelatedMatchesTheParentKeyWithTheChildForeignKey() {
      var pm = LoggedIn(TestSupport.CompanyA);
      var alpha = pm.GetEntity<Customer>(new PrimaryKey(typeof(Customer), 1));
      var beta = pm.GetEntity<Customer>(new PrimaryKey(typeof(Customer), 2));
      var order = pm.GetEntity<Order>(new PrimaryKey(typeof(Order), 10));
      // Customer_Order matches Alpha's key 1 with order 10's CustomerId; Beta's key 2 does not
      // match it.
      Assert.True(pm.AreRelated(alpha, order, EntityRelations.Customer_Order));
      Assert.False(pm.AreRelated(beta, order, EntityRelations.Customer_Order));
    }

    [Fact]
    public void PagingPastTheLastPageComesBackToTheLastPage() {
      var pm = LoggedIn(TestSupport.CompanyA);
      var ordered = new EntityQuery(typeof(Order));
      ordered.AddOrderBy(Order.IdEntityColumn);
      var pageSize = PagedRdbQuery.DefaultPageSize;
      PagedRdbQuery.DefaultPageSize = 2;
      try {
        var paged = new PagedRdbQuery(ordered);
        // Each GetEntities call runs the current page, so paging moves only between calls.
        pm.GetEntities<Order>(paged);
        paged.NextPage();
        pm.GetEntities<Order>(paged);
        // Page 3 holds only the boundary row of page 2, so page 2 is the last page.
        paged.NextPage();
        pm.GetEntities<Order>(paged);
        paged.PrevPage();
        paged.NextPage();
        // Prev then Next after running past the end lands on page 2 again, not page 3.
        Assert.Equal(2, paged.CurrentPage);
        Assert.Equal(new[] { 11, 12 }, pm.GetEntities<Order>(paged).Select(o => o.Id).ToArray());
      } finally {
        PagedRdbQuery.DefaultPageSize = pageSize;
      }
    }

    [Fact]
    public void NotOverTwoSubqueriesNegatesBoth() {
      EntityRelation.InitializeEntityRelations(typeof(Customer).Assembly);
      var query = new EntityQuery(typeof(Customer));
      // Two subqueries over each customer's orders: Amount above 6, and Amount below 2.
      query.AddSubquery(EntityRelations.Customer_Order).AddClause(Order.AmountEntityColumn, EntityQueryOp.GT, 6m);
      query.AddSubquery(EntityRelations.Customer_Order).AddClause(Order.AmountEntityColumn, EntityQueryOp.LT, 2m);
      query.AddOperator(EntityBooleanOp.Or);
      // Or joins the two subqueries, then Not applies to the Or. By De Morgan's law both end up
      // negated, so the processor lists both as negated and none without Not.
      query.AddOperator(EntityBooleanOp.Not);
      var processor = new EntitySubqueryProcessor(query);
      Assert.Equal(2, processor.GetSubqueriesWithNot().Length);
      Assert.Empty(processor.GetSubqueriesWithoutNot());
    }

    [Fact]
    public void GatedFeaturesReportTheLicenceErrorWithoutAKey() {
      var pm = LoggedIn(TestSupport.CompanyA);
      // Without TestSupport.Licensed the checkpoint is refused with the licence exception, unlike
      // in CheckpointRollbackUndoesChanges.
      Assert.Throws<FensaFenLicenseException>(() => pm.BeginCheckpoint());
    }
  }

  /// <summary>Server methods called through InvokeServerMethod.</summary>
  public static class ServerMethods {
    /// <summary>
    /// AllowRpc lets InvokeServerMethod run this method; NotAllowed lacks it and is refused.
    /// </summary>
    [AllowRpc]
    public static object CountCustomers(SessionBundle pBundle, PersistenceManager pManager, object[] pArgs) {
      return pManager.GetEntities<Customer>(new EntityQuery(typeof(Customer))).Count;
    }

    public static object NotAllowed(SessionBundle pBundle, PersistenceManager pManager, object[] pArgs) {
      return null;
    }
  }

  /// <summary>
  /// DisableParallelization keeps this collection from running alongside other collections, since
  /// every test here shares the one database.
  /// </summary>
  [CollectionDefinition("Database", DisableParallelization = true)]
  public class DatabaseCollection { }
}
