/*
 * Maps the SQL Server Compact provider onto DynamicProviderHelper. It names the provider and its
 * parameter type, uses an @ prefix with no placeholder, and builds a SqlServerCe driver only after
 * the SSCE authorization check.
 */
using System;
using FensaFen.Util;

namespace FensaFen.Rdb {
  public class SqlServerCeProviderHelper : DynamicProviderHelper {
    public const string DataProviderName = "System.Data.SqlServerCe";

    protected override string ParameterTypeName
      { get { return "SqlCeParameter"; } }

    public override string DataProvider
      { get { return DataProviderName; } }

    public override string ParameterPrefix
      { get { return "@"; } }

    public override string ParameterPlaceholder
      { get { return String.Empty; } }

    public override DatabaseDriver GetDatabaseDriver(string pConnectionString) {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.SSCE);
      return new DatabaseDriver(this, DataProvider, pConnectionString, DatabaseProduct.SqlServerCe,
        DatabaseVendor.Microsoft, String.Empty, DatabaseVendor.Microsoft,
        DatabaseDriverType.Native, String.Empty);
    }

    public override System.Data.DbType MapDbParameterType(System.Data.DbType pDbType) {
      // Types pass through unmapped, e.g. DbType.Guid stays DbType.Guid.
      return pDbType;
    }
  }
}
