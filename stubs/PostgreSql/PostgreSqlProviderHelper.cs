// Stand-in: replaces the SQL Server provider helper (System.Data.SqlClient), which needs a SQL Server that
// cannot be had here. It is a concrete AdoProviderHelper found through an rdbKey's probe assemblies and hands
// every call on to Npgsql (PostgreSQL).
using System;
using System.Data;
using System.Data.Common;
using FensaFen.Rdb;
using FensaFen.Util;
using Npgsql;

namespace PostgreSqlProvider {
  /// <summary>
  /// ADO.NET helper for PostgreSQL through Npgsql: "@name" parameters, double-quoted identifiers,
  /// backslash LIKE escapes.
  /// </summary>
  public class PostgreSqlProviderHelper : AdoProviderHelper {
    public const string DataProviderName = "Npgsql";

    public override string DataProvider { get { return DataProviderName; } }

    public override string ParameterPrefix { get { return "@"; } }

    public override string ParameterPlaceholder { get { return String.Empty; } }

    /// <summary>Npgsql's own factory, so no DbProviderFactories registration is needed.</summary>
    public override DbProviderFactory ProviderFactory { get { return NpgsqlFactory.Instance; } }

    public override DatabaseDriver GetDatabaseDriver(string pConnectionString) {
      return new DatabaseDriver(this, DataProvider, pConnectionString, DatabaseProduct.PostgreSql,
        DatabaseVendor.Unknown, String.Empty, DatabaseVendor.Unknown, DatabaseDriverType.Native,
        typeof(NpgsqlConnection).Assembly.GetName().Version.ToString());
    }

    public override void DeriveParameters(IDbCommand pCommand) {
      NpgsqlCommandBuilder.DeriveParameters((NpgsqlCommand)pCommand);
    }

    public override void QualifyParameter(IDbDataParameter pParameter, DataRow pSchemaRow) {
      var parameter = pParameter as NpgsqlParameter;
      if (parameter != null && pSchemaRow["ColumnSize"] != DBNull.Value) parameter.Size = (int)pSchemaRow["ColumnSize"];
    }

    public override string EscapeLike(string pValue) {
      return pValue.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
    }

    public override string FormatIdentifier(string pIdentifier) {
      return "\"" + pIdentifier.Replace("\"", "\"\"") + "\"";
    }
  }
}
