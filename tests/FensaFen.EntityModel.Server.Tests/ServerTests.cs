/*
 * Exercises the entity server end to end through remote managers from the shared server fixture,
 * all bound to the fake data source: login and sessions, saves with temporary ids, server-side
 * verification, LINQ queries merged into the cache, and server method calls. NewOrder adds an
 * order and its details to a manager's cache without saving. All tests write to the one data
 * source the fixture's server uses, so each uses its own ship city to keep its rows apart from the
 * others'.
 */
using System;
using System.Linq;
using DALModel;
using FensaFen.Core;
using Xunit;

namespace FensaFen.EntityModel.Server.Tests {
  /// <summary>
  /// Joins the xUnit collection whose fixture starts the service once, so every test here shares
  /// one server and its data.
  /// </summary>
  [Collection("Server")]
  public class ServerTests {

    /// <summary>
    /// Adds the order to the manager first, then one detail per quantity, using each quantity also
    /// as ProductID with a unit price of 2. With no quantities the order has no details. Nothing is
    /// saved here.
    /// </summary>
    internal static Order NewOrder(EntityManager em, string city, string shipName, params short[] quantities) {
      var order = new Order { ShipCity = city, ShipName = shipName };
      em.AddEntity(order);
      foreach (var q in quantities) order.OrderDetails.Add(new OrderDetail { ProductID = q, Quantity = q, UnitPrice = 2m });
      return order;
    }

    [Fact]
    public void AnonymousLoginGivesAGuestAndASessionKeyLogsInAgain() {
      var em = ServerFixture.NewRemoteManager();
      // Null credentials ask for an anonymous session, which the server names with a Guest prefix.
      em.Login(null);
      Assert.StartsWith("Guest - ", em.Principal.Identity.Name);

      // A later call carries the session: a second manager logs in with the key alone.
      var em2 = ServerFixture.NewRemoteManager();
      em2.Login(em.SessionKey);
      Assert.Equal(em.Principal.Identity.Name, em2.Principal.Identity.Name);
      // A random Guid matches no session, so that login is refused.
      Assert.Throws<LoginException>(() => ServerFixture.NewRemoteManager().Login(Guid.NewGuid()));
    }

    [Fact]
    public void LoginManagerRequiredWithNoLoginManagerRefusesLogin() {
      var settings = FensaFenConfig.Instance.ObjectServer.ServerSettings;
      // The setting lives on the shared configuration instance that the in-process server reads.
      // The finally block must put it back, or every later login in this collection would be
      // refused.
      settings.LoginManagerRequired = true;
      try {
        var ex = Assert.Throws<LoginException>(() => ServerFixture.NewRemoteManager().Login(null));
        Assert.Contains("Login Manager is required", ex.Message);
      } finally {
        settings.LoginManagerRequired = false;
      }
    }

    [Fact]
    public void SaveInsertsUpdatesAndDeletesWithRealIdsForTempIds() {
      var em = ServerFixture.NewRemoteManager();
      var order = NewOrder(em, "Bergen", "First", 1, 2);
      var other = NewOrder(em, "Bergen", "Other");
      // New orders carry negative temporary ids until they are saved.
      Assert.True(order.OrderID < 0);
      Assert.True(em.SaveChanges().Ok);
      // The temp id is replaced by the store's id, in the order and in its details.
      Assert.True(order.OrderID > 0);
      Assert.All(order.OrderDetails, d => Assert.Equal(order.OrderID, d.OrderID));
      // After the save the order is Unchanged, so the next save sends only the edits made after
      // it.
      Assert.Equal(EntityState.Unchanged, order.EntityAspect.EntityState);

      order.ShipName = "Second";
      other.EntityAspect.Delete();
      Assert.True(em.SaveChanges().Ok);

      // A fresh manager reads the data source, not em's cache. Single proves the deleted order is
      // gone, and the remaining order keeps its two details.
      var stored = ServerFixture.NewRemoteManager().Orders.Where(o => o.ShipCity == "Bergen").Include("OrderDetails").ToList();
      Assert.Equal("Second", stored.Single().ShipName);
      Assert.Equal(2, stored.Single().OrderDetails.Count);
    }

    [Fact]
    public void SavingAListGivesRealIdsToTheListedOrdersOnly() {
      var em = ServerFixture.NewRemoteManager();
      var saved = NewOrder(em, "Gjovik", "Saved");
      var later = NewOrder(em, "Gjovik", "Later");
      // The list limits the save to the entities in it.
      Assert.True(em.SaveChanges(new[] { saved }).Ok);
      Assert.True(saved.OrderID > 0);
      // The order left out keeps its temp id until it is saved itself.
      Assert.True(later.OrderID < 0);
      Assert.True(em.SaveChanges(new[] { later }).Ok);
      Assert.True(later.OrderID > 0);
    }

    [Fact]
    public void AVerifierFailureRefusesTheSaveWithTheBrokenRule() {
      var em = ServerFixture.NewRemoteManager();
      // The 41-character ShipName is what the server refuses; the assertions expect a validation
      // failure that names ShipName.
      var order = NewOrder(em, "Oslo", new string('x', 41));
      var ex = Assert.Throws<EntityManagerSaveException>(() => em.SaveChanges());
      Assert.Equal(PersistenceFailure.Validation, ex.FailureType);
      // The server's verifier engine names the broken rule; nothing reaches the store.
      Assert.Contains("ShipName", ex.Message);
      // A fresh manager asks the data source, so an empty result shows no Oslo order was stored.
      Assert.Empty(ServerFixture.NewRemoteManager().Orders.Where(o => o.ShipCity == "Oslo").ToList());
    }

    [Fact]
    public void ALinqQueryRunsOnTheServerAndMergesIntoTheCache() {
      var seed = ServerFixture.NewRemoteManager();
      NewOrder(seed, "Tromso", "B", 3);
      NewOrder(seed, "Tromso", "A", 4, 5);
      NewOrder(seed, "Narvik", "C");
      seed.SaveChanges();

      var em = ServerFixture.NewRemoteManager();
      // Order A has details 4 and 5 and B has detail 3, so sorting by ShipName puts A first with
      // two details.
      var orders = em.Orders.Where(o => o.ShipCity == "Tromso").OrderBy(o => o.ShipName).Include("OrderDetails").ToList();
      Assert.Equal(new[] { "A", "B" }, orders.Select(o => o.ShipName));
      Assert.Equal(2, orders[0].OrderDetails.Count);
      // Three details reach em's cache: A's two and B's one, merged through the Include.
      Assert.Equal(3, em.FindEntities<OrderDetail>(EntityState.AllButDetached).Count());

      // Another client adds an order: the cache does not know it, the data source does.
      NewOrder(seed, "Tromso", "C");
      seed.SaveChanges();
      var tromso = em.Orders.Where(o => o.ShipCity == "Tromso");
      // CacheOnly answers from the two orders the first query cached, while DataSourceOnly asks
      // the server and finds all three.
      Assert.Equal(2, tromso.With(QueryStrategy.CacheOnly).ToList().Count);
      Assert.Equal(3, tromso.With(QueryStrategy.DataSourceOnly).ToList().Count);
    }

    [Fact]
    public void InvokeServerMethodRunsAnAllowRpcMethodOnTheServer() {
      var em = ServerFixture.NewRemoteManager();
      NewOrder(em, "Alta", "R");
      em.SaveChanges();
      // The type name is assembly-qualified: the full type name, a comma, then the assembly name.
      var typeName = typeof(OrderStats).FullName + ", " + typeof(OrderStats).Assembly.GetName().Name;
      // Runs CountOrdersShippedTo on the server with "Alta" as args[0]; the one Alta order saved
      // above gives 1.
      Assert.Equal(1, em.InvokeServerMethod(typeName, "CountOrdersShippedTo", "Alta"));
      // A method without [AllowRpc] is not run.
      var refused = Assert.Throws<EntityServerException>(() => em.InvokeServerMethod(typeName, "NotRemote"));
      // The refusal names the attribute the method lacks.
      Assert.Contains("AllowRpcAttribute", refused.Message);
    }
  }
}
