using System;
using System.Linq;
using FensaFen.Persistence;
using FensaFen.Persistence.Tests;
using FensaFen.Rdb;
using FensaFen.Util;

namespace ClassicPersistenceExample {
  /// <summary>
  /// Creates the model's two tables, saves a customer with two orders and reads them back through an
  /// in-process PersistenceManager, asks for a checkpoint (a licensed feature) and connects to the
  /// console host's remote persistence server.
  /// </summary>
  public static class Program {
    private static readonly Guid Company = new Guid("aaaaaaaa-0000-0000-0000-000000000001");

    public static int Main() {
      CreateSchema();

      var pm = new PersistenceManager(true, null, PersistenceServiceOption.UseLocalService);
      pm.Login(new LoginCredential("demo", "demo", "demo"));
      pm.SetSubscriberCompanyId(Company);

      var customer = pm.CreateEntity<Customer>();
      pm.GenerateId(customer, Customer.IdEntityColumn);
      customer.Name = "Alpha";
      pm.AddEntity(customer);
      foreach (var amount in new[] { 5m, 7.5m }) {
        var order = pm.CreateEntity<Order>();
        pm.GenerateId(order, Order.IdEntityColumn);
        order.CustomerId = customer.Id;
        order.Amount = amount;
        pm.AddEntity(order);
      }
      Console.WriteLine("Saved: " + pm.SaveChanges().Ok + " (customer id " + customer.Id + ")");

      var reader = new PersistenceManager(true, null, PersistenceServiceOption.UseLocalService);
      reader.Login(new LoginCredential("demo", "demo", "demo"));
      reader.SetSubscriberCompanyId(Company);
      foreach (var c in reader.GetEntities<Customer>(new EntityQuery(typeof(Customer)))) {
        Console.WriteLine(c.Name + ": " + String.Join(", ", c.Orders.Select(o => "order " + o.Id + " = " + o.Amount)));
      }

      // Checkpoints are a licensed feature: without a product key the licence check refuses them.
      try {
        reader.BeginCheckpoint();
        Console.WriteLine("Checkpoint begun.");
      } catch (FensaFenLicenseException e) {
        Console.WriteLine("Checkpoint: " + e.Message);
      }

      // The persistence server of the console host (port 9009), if it runs.
      try {
        var remote = new PersistenceManager(true, null, PersistenceServiceOption.UseRemoteService);
        remote.Login(new LoginCredential("demo", "demo", "demo"));
        Console.WriteLine("Remote persistence server: connected and logged in.");
      } catch (Exception e) {
        Console.WriteLine("Remote persistence server: " + e.Message);
      }
      return 0;
    }

    /// <summary>Drops and creates the two tables and the id sequence in the rdbKey's database.</summary>
    private static void CreateSchema() {
      var ado = new RdbKey(FensaFenConfig.Instance.RdbKeys["default"]).AdoHelper;
      using (var connection = ado.CreateDbConnection(true)) {
        connection.Open();
        using (var command = connection.CreateCommand()) {
          command.CommandText = @"drop table if exists ""Order""; drop table if exists ""Customer""; drop sequence if exists fensafen_ids;
            create sequence fensafen_ids start 100;
            create table ""Customer"" (""Id"" integer primary key, ""Name"" varchar(50) not null, ""SubscriberCompanyID"" uuid,
              ""CrtnTs"" timestamp, ""ModTs"" timestamp, ""ModUsrId"" uuid);
            create table ""Order"" (""Id"" integer primary key, ""CustomerId"" integer not null references ""Customer""(""Id""),
              ""Amount"" numeric(10,2) not null);";
          command.ExecuteNonQuery();
        }
      }
    }
  }
}
