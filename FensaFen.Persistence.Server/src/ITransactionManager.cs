/*
 * Declares one Save operation taking the server, the changes, save options and a data source
 * resolver, and returning a DataSet.
 */
namespace FensaFen.Persistence.Server
{
    #region Using directives

    using System.Data;

    #endregion Using directives

    public interface ITransactionManager
    {
        DataSet Save (PersistenceServer pServer, DataSet pDataSet, SaveOptions pSaveOptions, DataSourceResolver pDataSourceResolver);
    }
}
