using System;
using System.IO;
using System.Reflection;
using FensaFen.Util;
using Npgsql;

namespace FensaFen.Persistence.Tests {
  /// <summary>
  /// The test database (tests/pg-start.sh) with the model's two tables, and the licence state a passed
  /// licence check leaves, put in place by reflection for the tests that begin behind the check.
  /// </summary>
  internal static class TestSupport {
    public static readonly Guid CompanyA = new Guid("aaaaaaaa-0000-0000-0000-000000000001");
    public static readonly Guid CompanyB = new Guid("bbbbbbbb-0000-0000-0000-000000000002");

    public static string ConnectionString {
      get {
        return Environment.GetEnvironmentVariable("FENSAFEN_PG")
          ?? "Host=127.0.0.1;Port=5432;Username=postgres;Database=fensafen_test";
      }
    }

    /// <summary>Drops and recreates the model's tables with two customers of company A, one of company B.</summary>
    public static void CreateSchema() {
      Execute(@"drop table if exists ""Order""; drop table if exists ""Customer""; drop sequence if exists fensafen_ids;
        create sequence fensafen_ids start 100;
        create table ""Customer"" (""Id"" integer primary key, ""Name"" varchar(50) not null, ""SubscriberCompanyID"" uuid,
          ""CrtnTs"" timestamp, ""ModTs"" timestamp, ""ModUsrId"" uuid);
        create table ""Order"" (""Id"" integer primary key, ""CustomerId"" integer not null references ""Customer""(""Id""),
          ""Amount"" numeric(10,2) not null);
        insert into ""Customer"" (""Id"", ""Name"", ""SubscriberCompanyID"") values
          (1, 'Alpha', '" + CompanyA + @"'), (2, 'Beta', '" + CompanyA + @"'), (3, 'Gamma', '" + CompanyB + @"');
        insert into ""Order"" (""Id"", ""CustomerId"", ""Amount"") values (10, 1, 5.00), (11, 1, 7.50), (12, 2, 1.25);");
    }

    /// <summary>Runs pSql with the values as @p0, @p1, ... parameters and returns the first column.</summary>
    public static object Scalar(string pSql, params object[] pValues) {
      using (var conn = new NpgsqlConnection(ConnectionString)) {
        conn.Open();
        using (var cmd = Command(pSql, conn, pValues)) return cmd.ExecuteScalar();
      }
    }

    public static void Execute(string pSql, params object[] pValues) {
      using (var conn = new NpgsqlConnection(ConnectionString)) {
        conn.Open();
        using (var cmd = Command(pSql, conn, pValues)) cmd.ExecuteNonQuery();
      }
    }

    private static NpgsqlCommand Command(string pSql, NpgsqlConnection pConnection, object[] pValues) {
      var cmd = new NpgsqlCommand(pSql, pConnection);
      for (int i = 0; i < pValues.Length; i++) cmd.Parameters.AddWithValue("p" + i, pValues[i]);
      return cmd;
    }

    /// <summary>Sets the licence state of a passed check (Enterprise) until disposed.</summary>
    public static IDisposable Licensed() {
      var authType = typeof(FensaFenConfig).Assembly.GetType("FensaFen.Util.AuthHelper");
      var instance = authType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
      var field = authType.GetField("mAuthorizationCode", BindingFlags.NonPublic | BindingFlags.Instance);
      var old = field.GetValue(instance);
      field.SetValue(instance, Enum.Parse(field.FieldType, "Enterprise"));
      return new Restore(() => field.SetValue(instance, old));
    }

    private sealed class Restore : IDisposable {
      private readonly Action mAction;
      public Restore(Action pAction) { mAction = pAction; }
      public void Dispose() { mAction(); }
    }
  }
}
