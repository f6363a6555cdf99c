using System;
using System.Data;
using FensaFen.Util;
using Garvinex.Server.SessionManagement;

namespace FensaFen.Persistence {

  /// <summary>
  /// Specifies the interface that all queries must implement.
  /// </summary>
  public interface IEntityQuery {

    #region Public Properties

    /// <summary>
    /// The entity type of the query.
    /// </summary>
    Type EntityType { get; }

    /// <summary>
    /// The default <see cref="QueryStrategy"/> for this query.
    /// </summary>
    QueryStrategy QueryStrategy { get; set; }

    /// <summary>
    /// The command timeout for the query.
    /// </summary>
    int CommandTimeout { get; set; }

    /// <summary>
    /// Determines how the <see cref="T:DataRow" />s returned by the query are  to be handled.
    /// </summary>
    FindRowsResultMode FindRowsResultMode { get; }

    #endregion

    #region Public Methods

    /// <summary>
    /// Invokes the query and returns the result in the form of an array of <see cref="DataRow"/>.
    /// </summary>
    /// <param name="pPersistenceManager">The PersistenceManager</param>
    /// <returns>An array of DataRow</returns>
    DataRow[] FindRows(PersistenceManager pPersistenceManager);

    /// <summary>
    /// Invokes the query and places any results into a <see cref="DataSet"/>.
    /// </summary>
    /// <param name="pDataSet">The DataSet to host the results.</param>
    /// <param name="pDataSourceKey">The DataSourceKey that identifies the target data source.</param>
    void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey);

    /// <summary>
    /// Invokes the query and places any results into a <see cref="DataSet"/>.
    /// </summary>
    /// <param name="pDataSet">The DataSet to host the results.</param>
    /// <param name="pDataSourceKey">The DataSourceKey that identifies the target data source.</param>
    void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey, Garvinex.Server.SessionManagement.Session pEnvioSession);

    /// <summary>
    /// Determines whether the specified QueryCache instance has cached
    /// the result of this query.
    /// </summary>
    /// <param name="pQueryCache">The specified QueryCache.</param>
    /// <returns>True if results of this query have been previously cached, otherwise false.</returns>
    bool InQueryCache(QueryCache pQueryCache);

    /// <summary>
    /// Adds the result of this query to the specified QueryCache.
    /// </summary>
    /// <param name="pQueryCache">The QueryCache to which to add this query's results.</param>
    void AddToQueryCache(QueryCache pQueryCache);

    #endregion
  }
}
