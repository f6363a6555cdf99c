/*
 * Gives AdoProviderHelper its OLE DB specifics: the System.Data.OleDb factory, no parameter
 * prefix, and "?" as the placeholder, so parameters bind by position in command text.
 * GetDatabaseDriver checks for a Provider= setting, classifies product and vendors by searching
 * the upper-cased connection string for known provider tokens, runs an authorization check for
 * anything other than SQL Server, and returns a DatabaseDriver tied back to this helper.
 * DeriveParameters and QualifyParameter work only with OleDb command and parameter types.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using FensaFen.Util;

namespace FensaFen.Rdb {
	public class OleDbProviderHelper : AdoProviderHelper {

    public const string DataProviderName = "System.Data.OleDb";

    #region Abstract routines implemented specifically for the OLEDB data provider

    public override String DataProvider {
      get {
        return DataProviderName;
      }
    }

    public override String ParameterPrefix {
      get {
        return String.Empty;
      }
    }

    public override String ParameterPlaceholder {
      get {
        return "?";
      }
    }

    /// <summary>
    /// Spaces are removed first, so "Provider = SQLOLEDB; Data Source=x" matches; the match on
    /// "Provider=" itself is case-sensitive, and null or empty input gives false.
    /// </summary>
    public static bool IsValidConnectionString(String pConnectionString) {
      if (pConnectionString == null || pConnectionString.Length == 0) return false;
      return pConnectionString.Replace(" ", String.Empty).IndexOf(@"Provider=") >= 0;
    }

    public override DatabaseDriver GetDatabaseDriver(String pConnectionString) {

      if(!IsValidConnectionString(pConnectionString)) {
        throw new ArgumentException("["+pConnectionString+"] is not a valid OLEDB connection string");
      }

      DatabaseDriverType lDriverType = DatabaseDriverType.OLEDB;

      // Upper-casing with the invariant culture makes the token search below case-insensitive and
      // independent of the current culture.
      string lConnectionStringU = pConnectionString.ToUpper(CultureInfo.InvariantCulture);
      DatabaseProduct lDatabaseProduct;
      DatabaseVendor lDatabaseVendor;
      DatabaseVendor lDriverVendor;
      // Tokens are tested in this order and the first match wins; a string with none of them
      // yields Unknown for product and both vendors.
      if(lConnectionStringU.IndexOf("SQLOLEDB") >= 0) {
        lDatabaseProduct = DatabaseProduct.SqlServer;
        lDatabaseVendor = DatabaseVendor.Microsoft;
        lDriverVendor = DatabaseVendor.Microsoft;
      } else if(lConnectionStringU.IndexOf("SQLNCLI") >= 0) {
        lDatabaseProduct = DatabaseProduct.SqlServer;
        lDatabaseVendor = DatabaseVendor.Microsoft;
        lDriverVendor = DatabaseVendor.Microsoft;
      } else if(lConnectionStringU.IndexOf("SQLSERVER.MOBILE.OLEDB") >= 0) {
        lDatabaseProduct = DatabaseProduct.SqlServerCE;
        lDatabaseVendor = DatabaseVendor.Microsoft;
        lDriverVendor = DatabaseVendor.Microsoft;
      } else if(lConnectionStringU.IndexOf("IBMDADB2") >= 0) {
        lDatabaseProduct = DatabaseProduct.Db2;
        lDatabaseVendor = DatabaseVendor.IBM;
        lDriverVendor = DatabaseVendor.IBM;
      } else if(lConnectionStringU.IndexOf("DB2OLEDB") >= 0) {
        lDatabaseProduct = DatabaseProduct.Db2;
        lDatabaseVendor = DatabaseVendor.IBM;
        lDriverVendor = DatabaseVendor.Microsoft;
      } else if(lConnectionStringU.IndexOf("ORAOLEDB") >= 0) {
        lDatabaseProduct = DatabaseProduct.Oracle;
        lDatabaseVendor = DatabaseVendor.Oracle;
        lDriverVendor = DatabaseVendor.Oracle;
      } else if(lConnectionStringU.IndexOf("MSDAORA") >= 0) {
        lDatabaseProduct = DatabaseProduct.Oracle;
        lDatabaseVendor = DatabaseVendor.Oracle;
        lDriverVendor = DatabaseVendor.Microsoft;
      } else if(lConnectionStringU.IndexOf("ASAPROV") >= 0) {
        lDatabaseProduct = DatabaseProduct.Sybase;
        lDatabaseVendor = DatabaseVendor.Sybase;
        lDriverVendor = DatabaseVendor.Sybase;
      } else if(lConnectionStringU.IndexOf("SYBASE") >= 0) {
        lDatabaseProduct = DatabaseProduct.Sybase;
        lDatabaseVendor = DatabaseVendor.Sybase;
        lDriverVendor = DatabaseVendor.Sybase;
      } else {
        lDatabaseProduct = DatabaseProduct.Unknown;
        lDatabaseVendor = DatabaseVendor.Unknown;
        lDriverVendor = DatabaseVendor.Unknown;
      }

      // SQL Server needs no check; SQL Server CE asks for the SSCE right, and every other product,
      // Unknown included, asks for ThirdPartyDatabases.
      if(lDatabaseProduct != DatabaseProduct.SqlServer) {
        if(lDatabaseProduct == DatabaseProduct.SqlServerCE) {
          AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.SSCE);
        } else {
          AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.ThirdPartyDatabases);
        }
      }

      // Version strings stay empty because none are read from the connection string.
      DatabaseDriver lDriver = new DatabaseDriver(this, DataProvider, pConnectionString, 
        lDatabaseProduct, lDatabaseVendor, String.Empty,
        lDriverVendor, lDriverType, String.Empty);

      return lDriver;
    }

    public override void DeriveParameters(IDbCommand pCommand) {
      // The cast throws InvalidCastException for a command that is not an OleDbCommand.
      OleDbCommandBuilder.DeriveParameters((OleDbCommand)pCommand);
    }

    public override void QualifyParameter(IDbDataParameter pParameter, DataRow pSchemaRow) {
      OleDbParameter lParameter = pParameter as OleDbParameter;
      // Parameters of other providers are left unchanged; the schema row must hold ProviderType
      // and ColumnSize values that cast to OleDbType and int.
      if (lParameter != null) {
        lParameter.OleDbType = (OleDbType)pSchemaRow["ProviderType"];
        lParameter.Size = (int)pSchemaRow["ColumnSize"];
      }
    }

    #endregion

  }

}
