/*
 * Connects the System.Data.SqlClient provider to AdoProviderHelper with an @ parameter prefix. It
 * builds a SQL Server driver without any authorization check, and adds parameter derivation and
 * column sizing for SqlParameter objects.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using FensaFen.Util;

namespace FensaFen.Rdb {
  public class SqlServerProviderHelper : AdoProviderHelper {
    public const string DataProviderName = "System.Data.SqlClient";

    public override string DataProvider
      { get { return DataProviderName; } }

    public override string ParameterPrefix
      { get { return "@"; } }

    public override string ParameterPlaceholder
      { get { return String.Empty; } }

    public override DatabaseDriver GetDatabaseDriver(string pConnectionString) {
      return new DatabaseDriver(this, DataProvider, pConnectionString, DatabaseProduct.SqlServer,
        DatabaseVendor.Microsoft, String.Empty, DatabaseVendor.Microsoft,
        DatabaseDriverType.Native, String.Empty);
    }

    public override void DeriveParameters(IDbCommand pCommand) {
      // SqlCommandBuilder.DeriveParameters needs a StoredProcedure SqlCommand on an open
      // connection; any other command type fails the cast.
      SqlCommandBuilder.DeriveParameters((SqlCommand)pCommand);
    }

    public override void QualifyParameter(IDbDataParameter pParameter, DataRow pSchemaRow) {
      SqlParameter concreteParameter = pParameter as SqlParameter;
      // ColumnSize must be a boxed int in the schema row; parameters of other providers are left
      // alone.
      if (concreteParameter != null) concreteParameter.Size = (int)pSchemaRow["ColumnSize"];
    }
  }
}
