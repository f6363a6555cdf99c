/*
 * Adapts the System.Data.OracleClient provider to the shared AdoProviderHelper contract. It names
 * the provider, prefixes parameters with a colon and uses no placeholder. It builds an
 * Oracle-product DatabaseDriver only after the ThirdPartyDatabases authorization check has run.
 * Its parameter hooks add Oracle-specific typing and column sizes on top of what the base helper
 * creates.
 */
using System;
using FensaFen.Util;

namespace FensaFen.Rdb {
  public class OracleProviderHelper: AdoProviderHelper {
    public const string DataProviderName = "System.Data.OracleClient";

    public override string DataProvider
      { get { return DataProviderName; } }

    public override string ParameterPrefix
      { get { return ":"; } }

    public override string ParameterPlaceholder
      { get { return String.Empty; } }

    public override DatabaseDriver GetDatabaseDriver(string pConnectionString) {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.ThirdPartyDatabases);
      return new DatabaseDriver(this, DataProvider, pConnectionString, DatabaseProduct.Oracle,
        DatabaseVendor.Oracle, String.Empty, DatabaseVendor.Microsoft,
        DatabaseDriverType.Native, String.Empty);
    }

    public override void DeriveParameters(System.Data.IDbCommand pCommand) {
      // The cast throws InvalidCastException unless the command is an OracleCommand;
      // DeriveParameters then fills that command's parameter collection from the database.
      System.Data.OracleClient.OracleCommandBuilder.DeriveParameters((System.Data.OracleClient.OracleCommand)pCommand);
    }

    public override System.Data.Common.DbParameter CreateDbParameter
      (System.Data.IDbDataParameter pParameter) {
      System.Data.OracleClient.OracleParameter oracleParameter
        = (System.Data.OracleClient.OracleParameter)base.CreateDbParameter(pParameter);
      RdbParameter rdbParameter = pParameter as RdbParameter;
      // ProviderSpecificDbType holds a boxed int (see RdbParameter), and unboxing it to the
      // int-based OracleType enum works; parameters without it keep whatever type the base helper
      // set.
      if (rdbParameter != null && rdbParameter.ProviderSpecificDbType != null) {
        oracleParameter.OracleType
          = (System.Data.OracleClient.OracleType)rdbParameter.ProviderSpecificDbType;
      }
      return oracleParameter;
    }

    public override void QualifyParameter(
      System.Data.IDbDataParameter pParameter, System.Data.DataRow pSchemaRow) {
      System.Data.OracleClient.OracleParameter concreteParameter
        = pParameter as System.Data.OracleClient.OracleParameter;
      if (concreteParameter != null) {
        // ColumnSize must be a boxed int in the schema row or the unboxing cast throws; parameters
        // of other providers are left unchanged.
        concreteParameter.Size = (int)pSchemaRow["ColumnSize"];
      }
    }
  }
}
