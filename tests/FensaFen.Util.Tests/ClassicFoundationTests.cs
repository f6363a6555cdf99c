using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using FensaFen.Rdb;
using FensaFen.Util;
using FensaFen.Verification;
using Xunit;

// The tests share process-wide state (FensaFenConfig.Instance, the licence state): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaFen.Util.Tests {

  public class Customer {
    public string Name { get; set; }
  }

  public class Order {
    [RequiredValueVerifier]
    public string Number { get; set; }
    [Int32RangeVerifier(MinValue = 1, MaxValue = 100)]
    public int Quantity { get; set; }
    public Customer Customer { get; set; }
  }

  public class Book {
    [StringLengthVerifier(MaxValue = 10)]
    public string Title { get; set; }
    [Int32RangeVerifier(MinValue = 1, MaxValue = 900)]
    public int Pages { get; set; }
  }

  public class ClassicFoundationTests {

    private static string NewTempDir() {
      var dir = Path.Combine(Path.GetTempPath(), "ffutil-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    [Fact]
    public void ConfigReadsIbConfigAndListsProbedPlacesWhenNoneIsFound() {
      var dir = NewTempDir();
      File.WriteAllText(Path.Combine(dir, "FensaFen.ibconfig"),
        "<fensafen><probeAssemblyName>Model</probeAssemblyName>" +
        "<rdbKey name='Default' databaseProduct='PostgreSql'><dataProvider>Npgsql</dataProvider>" +
        "<connection>Host=127.0.0.1</connection><probeAssemblyName>PostgreSqlProvider</probeAssemblyName></rdbKey>" +
        "<remoting><communicationsTechnology>WCF</communicationsTechnology><remoteBaseUrl>http://localhost</remoteBaseUrl>" +
        "<serverPort>9009</serverPort></remoting></fensafen>");
      try {
        FensaFenConfig.ConfigFileLocation = dir;
        var config = FensaFenConfig.Instance;
        Assert.Equal(Path.Combine(dir, "FensaFen.ibconfig"), FensaFenConfig.ConfigFileName);
        var key = config.RdbKeys["default"];
        Assert.Equal("Host=127.0.0.1", key.Connection);
        Assert.Equal(DatabaseProduct.PostgreSql, key.DatabaseProduct);
        Assert.Equal(CommunicationsTechnology.WCF, config.Remoting.CommunicationsTechnology);
        Assert.Equal(9009, config.Remoting.ServerPort);
        Assert.Equal(new[] { "Model", "PostgreSqlProvider" }, config.GetAllProbeAssemblyNames().ToArray());
        Assert.Null(config.RdbKeys["Other"]);

        var empty = NewTempDir();
        FensaFenConfig.ConfigFileLocation = empty;
        Assert.True(FensaFenConfig.Instance.IsDefaultVersion);
        Assert.Contains(Path.Combine(empty, "FensaFen.ibconfig"), FensaFenConfig.Instance.TryList);
        Assert.Throws<FensaFenException>(() => FensaFenConfig.AssertNonDefaultVersion(true));
      } finally {
        FensaFenConfig.ConfigFileLocation = null;
      }
    }

    [Fact]
    public void BindableListSortsAndBindsNestedPropertyPaths() {
      var list = new BindableList<Order>(new[] {
        new Order { Number = "1", Customer = new Customer { Name = "Bea" } },
        new Order { Number = "2", Customer = new Customer { Name = "Al" } },
        new Order { Number = "3", Customer = null } });
      list.UsesGlobalPropertyDescriptors = false;
      Assert.True(list.AddPropertyDescriptor("Customer.Name"));
      var pd = ((ITypedList)list).GetItemProperties(null)["Customer_Name"];
      Assert.IsType<AdaptedPropertyDescriptor>(pd);
      Assert.Equal("Bea", pd.GetValue(list[0]));
      Assert.Null(pd.GetValue(list[2]));

      list.ApplySort("Customer.Name", ListSortDirection.Ascending, false);
      Assert.Equal(new[] { "3", "2", "1" }, list.Select(o => o.Number).ToArray());

      var adapted = AdaptiveList.Adapter(new List<Order>(list), false);
      Assert.True(adapted.AddPropertyDescriptor("Customer.Name"));
      pd.SetValue(adapted[1], "Alf");
      Assert.Equal("Alf", adapted.GetPropertyDescriptor("Customer.Name").GetValue(adapted[1]));
    }

    [Fact]
    public void RdbKeyWithThePostgreSqlHelperSelectsWithParametersAndTopN() {
      var conn = Environment.GetEnvironmentVariable("FENSAFEN_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Database=fensafen_test";
      var key = new RdbKey("Default", "Npgsql", conn, new[] { "PostgreSqlProvider" }, null);
      Assert.Equal("PostgreSqlProviderHelper", key.ProviderHelper.GetType().Name);
      Assert.Equal(DatabaseProduct.PostgreSql, key.DatabaseDriver.DatabaseProduct);

      var ado = key.AdoHelper;
      Assert.True(ado.CheckConnection());
      var param = ado.CreateDbParameter(ado.FormatParameterName("min"), System.Data.DbType.Int32);
      param.Value = 4;
      var sql = new ParameterizedSql("select g from generate_series(1, 10) g where g > " + param.ParameterName
        + " order by g limit 3", param);
      var rows = ado.Select(sql);
      Assert.Equal(new[] { 5, 6, 7 }, rows.Cast<object[]>().Select(r => (int)r[0]).ToArray());

      var bad = new RdbKey("Bad", "Npgsql", conn.Replace("fensafen_test", "no_such_db"), new[] { "PostgreSqlProvider" }, null);
      Assert.False(bad.CheckConnection());
      var e = Assert.ThrowsAny<Exception>(() => bad.AdoHelper.SelectScalar("select 1"));
      Assert.Contains("no_such_db", e.Message);
    }

    private class SqlClientHelper : DynamicProviderHelper {
      protected override string ParameterTypeName { get { return "SqlParameter"; } }
      public override string DataProvider { get { return "System.Data.SqlClient"; } }
      public override string ParameterPrefix { get { return "@"; } }
      public override string ParameterPlaceholder { get { return String.Empty; } }
      public override DatabaseDriver GetDatabaseDriver(string pConnectionString) { throw new NotSupportedException(); }
    }

    private class SqliteHelper : SqlClientHelper {
      protected override string ParameterTypeName { get { return "SqliteParameter"; } }
      public override string DataProvider { get { return "Mono.Data.Sqlite"; } }
    }

    [Fact]
    public void EachDynamicProviderHelperSizesTheParametersOfItsOwnProvider() {
      var row = new System.Data.DataTable().Columns.Add("ColumnSize", typeof(int)).Table.Rows.Add(42);
      var sqlParam = System.Data.Common.DbProviderFactories.GetFactory("System.Data.SqlClient").CreateParameter();
      var sqliteParam = System.Data.Common.DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateParameter();
      new SqlClientHelper().QualifyParameter(sqlParam, row);
      new SqliteHelper().QualifyParameter(sqliteParam, row);
      Assert.Equal(42, sqlParam.Size);
      Assert.Equal(42, sqliteParam.Size);
    }

    [Fact]
    public void ClassicLicenceWithoutAKeyIsNotAuthorized() {
      var auth = AuthHelper.Instance;
      Assert.Equal(AuthorizationCode.None, auth.AuthorizationCode);
      Assert.False(auth.IsAuthorized(AuthorizationRight.VerificationEngine));
      Assert.False(auth.IsAuthorized(AuthorizationRight.BOS));
      Assert.Throws<FensaFenLicenseException>(() => auth.FailIfNotAuthorized(AuthorizationRight.StoredProcs));
      Assert.False(new VerifierEngine().Enabled);
      Assert.Throws<FensaFenLicenseException>(() => new VerifierEngine().AddVerifier(new RequiredValueVerifier(typeof(Order), "Number")));
    }

    [Fact]
    public void VerifierEngineReportsTheBrokenRule() {
      using (LicensedState()) {
        var engine = new VerifierEngine();
        var results = engine.Execute(new Order { Number = "A1", Quantity = 500 });
        Assert.Equal(2, results.Count);
        var error = Assert.Single(results.Errors);
        Assert.Equal("Quantity", ((PropertyValueVerifier)error.Verifier).PropertyName);

        var preset = engine.Execute(new Order { Number = "A1", Quantity = 5 }, "Number", (object)"");
        Assert.False(preset.AreOk);
        Assert.Equal("Number is required.", preset.GetFirstErrorDescription());
      }
    }

    [Fact]
    public void VerifierMessagesNameThePropertyAndItsBounds() {
      using (LicensedState()) {
        var errors = new VerifierEngine().Execute(new Book { Title = "Eleven char", Pages = 0 }).Errors.Select(r => r.Description);
        Assert.Contains("Title length must not exceed 10", errors);
        Assert.Contains("Pages cannot be less than 1 and Pages cannot exceed 900", errors);
      }
    }

    /// <summary>
    /// Test-only: puts the licence state that a passed check leaves (a registered Enterprise code) on the
    /// classic AuthHelper by reflection, and restores it when disposed.
    /// </summary>
    private static IDisposable LicensedState() {
      var field = typeof(AuthHelper).GetField("mAuthorizationCode", BindingFlags.NonPublic | BindingFlags.Instance);
      var old = field.GetValue(AuthHelper.Instance);
      field.SetValue(AuthHelper.Instance, AuthorizationCode.Enterprise);
      return new Restore(() => field.SetValue(AuthHelper.Instance, old));
    }

    private class Restore : IDisposable {
      public Restore(Action pAction) { mAction = pAction; }
      public void Dispose() { mAction(); }
      private readonly Action mAction;
    }
  }
}
