/*
 * Chooses the SchemaProvider for a data source. Database sources branch on the ADO provider
 * helper's type and then on the database product. Web service sources get a WsSchemaProvider built
 * from the key's WSDL. Any other source type, or an unmatched driver with no user-supplied
 * provider, yields null.
 */
using System;
using FensaFen.Rdb;
using FensaFen.Persistence;

using FensaFen.Persistence.WS;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  public class SchemaProviderFactory {

    /// <summary>
    /// The private constructor means the class is used only through its static methods.
    /// </summary>
    private SchemaProviderFactory() {
    }

    /// <summary>
    /// The key is cast with "as", so it must be an RdbKey for database sources and a WsKey for web
    /// service sources. Any other key gives null, and reading its member then throws
    /// NullReferenceException.
    /// </summary>
    public static SchemaProvider GetProvider(MetaDataSource pMetaDataSource, IDataSourceKey pDataSourceKey) {
      SchemaProvider lSchemaProvider;
      if (pMetaDataSource.SourceType == DataSourceType.Database) {
        AdoHelper lAdoHelper = (pDataSourceKey as RdbKey).AdoHelper;
        lSchemaProvider = GetProvider(lAdoHelper, pMetaDataSource);
      } else if (pMetaDataSource.SourceType == DataSourceType.WebService) {
        lSchemaProvider = new WsSchemaProvider((pDataSourceKey as WsKey).Wsdl, pMetaDataSource);
      } else {
        lSchemaProvider = null;
      }
      return lSchemaProvider;
    }

    /// <summary>
    /// SQL Server and SQL Server CE helpers are checked first. Under OLE DB, DB2 and Oracle get
    /// their own providers, Oracle only when UsePreferredSchemaDiscovery is set. Access is read
    /// with the SQL Server CE provider, and anything else uses the generic OLE DB provider.
    /// </summary>
    private static SchemaProvider GetProvider(AdoHelper pAdoHelper, MetaDataSource pMetaDataSource) {
      AdoProviderHelper lProviderHelper = pAdoHelper.ProviderHelper;
      DatabaseProduct lDatabaseProduct = pAdoHelper.DatabaseDriver.DatabaseProduct;
      if (lProviderHelper is SqlServerProviderHelper) {
        return new SqlServerSchemaProvider(pAdoHelper);
      } else if (lProviderHelper is SqlServerCeProviderHelper) {
        return new SqlServerCeSchemaProvider(pAdoHelper);
      } else if (lProviderHelper is OleDbProviderHelper) {
        if (lDatabaseProduct == DatabaseProduct.DB2 ) {
          return new DB2SchemaProvider(pAdoHelper);
        } else if (lDatabaseProduct == DatabaseProduct.Access) {
          return new SqlServerCeSchemaProvider(pAdoHelper);
        } else if (lDatabaseProduct == DatabaseProduct.Oracle ) {
          if (pMetaDataSource.UsePreferredSchemaDiscovery) {
            return new OracleSchemaProvider(pAdoHelper);
          } else {
            return new OleDbSchemaProvider(pAdoHelper);
          }
        } else {
          return new OleDbSchemaProvider(pAdoHelper);
        }
      }
      else {
        // Another driver (a provider helper found in a probe or user assembly, such as PostgreSQL's)
        // takes the DbSchemaProvider a loaded user assembly supplies for it. With none, null is
        // returned, so callers must check the result.
        Type lType = ReflectionFns.GetTypeImplementing(typeof(DbSchemaProvider), null, Cardinality.ZeroOrOne, true);
        // The found type needs a public constructor that takes an AdoHelper; otherwise
        // CreateInstance throws MissingMethodException.
        return lType == null ? null : (SchemaProvider)Activator.CreateInstance(lType, pAdoHelper);
      }
    }
  }
}
