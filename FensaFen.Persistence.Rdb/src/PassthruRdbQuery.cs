using System;
using System.Data;
using System.Text;
using System.Xml.Serialization;


using log4net;
using Garvinex.Server.SessionManagement;
using FensaFen.Rdb;
using FensaFen.Util;

namespace FensaFen.Persistence.Rdb {

  /// <summary>
  /// Provides a mechanism for constructing a custom SQL relational query that bypasses the cache.
  /// </summary>
  [Serializable()]
  public class PassthruRdbQuery : IEntityQuery, ICloneable, IMakeDynamic {

    #region Fields and Properties

    private Type mEntityType;

    ///<summary>The type of entity to query.</summary>
    public Type EntityType {
      get {return mEntityType;}
    }

    private QueryStrategy mQueryStrategy = QueryStrategy.DataSourceOnly;

    ///<summary>
    ///Returns the <see cref="QueryStrategy"/> to use when querying the entities from
    /// the cache and/or the backing store. 
    ///</summary>
    ///<remarks>
    ///A Passthru Query only permits the use of the <see cref="QueryStrategy.DataSourceOnly"/>
    ///Query Strategy.
    ///</remarks>
    ///<exclude/>
    public QueryStrategy QueryStrategy {
      get {return mQueryStrategy;}
      set {
        // A null strategy is ignored and the current one kept.
        if (value == null)
          return;
        // Raw SQL cannot be answered from the cache, so only DataSourceOnly is accepted.
        if (value.FetchStrategy != FetchStrategy.DataSourceOnly)
          throw new FensaFenException("FetchStrategy for PassthruRdbQuery must be " +
            "Datasource only");
        mQueryStrategy = value;
      }
    }

    private int mCommandTimeout;

    ///<summary>
    ///Returns the CommandTimeout value to use when querying the database
    /// </summary>
    public int CommandTimeout {
      get { return mCommandTimeout; }
      set { mCommandTimeout = value; }
    }

    ///<summary>
    ///Returns the FindRowsResultMode to use when querying the database
    /// </summary>
    public FindRowsResultMode FindRowsResultMode {
      get { return FindRowsResultMode.Sync; }
    }

    private ParameterizedSql mParameterizedSql;

    /// <summary>
    /// The SQL query to be used when directly querying the data source
    /// </summary>
    public ParameterizedSql ParameterizedSql {
      get { return mParameterizedSql; }
      set { mParameterizedSql = value; }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Creates an instance of the <see cref="PassthruRdbQuery"/> class that is based on the specified entityType.
    /// </summary>
    /// <param name="pEntityType">the type of entities being queried.</param>
    public PassthruRdbQuery(Type pEntityType) {
      // Throws a FensaFenException, not ArgumentNullException, when the type is null, as
      // IsAssignableFrom returns false for null.
      if (!typeof(Entity).IsAssignableFrom(pEntityType))
        throw new FensaFenException("Entity type must derive from Entity");
      this.mEntityType = pEntityType;
    }

    /// <summary>
    /// Creates an instance of the <see cref="PassthruRdbQuery"/> class that is based on the specified entityType and sql statement.
    /// </summary>
    /// <param name="pEntityType">the type of entities being queried.</param>
    /// <param name="pSqlSelect">The sql that defines the query.</param>
    public PassthruRdbQuery(Type pEntityType, string pSqlSelect) :
      this(pEntityType, new ParameterizedSql(pSqlSelect)) {
    }

    ///<summary>
    /// Constructs a new Passthru RDB query based on an entity type and parameterized sql statement.
    ///</summary>
    ///<param name="pEntityType">The type of entities to be queried for.</param>
    ///<param name="pParameterizedSql">The parameterized sql statement to be used in querying the backing store.</param>
    public PassthruRdbQuery(Type pEntityType, ParameterizedSql pParameterizedSql) :
      this(pEntityType) {
      mParameterizedSql = pParameterizedSql;
    }

    #endregion

    #region Miscellanea

    ///<summary>
    /// Clone the <see cref="PassthruRdbQuery"/>
    /// </summary>
    public virtual Object Clone() {
      // Shares the same ParameterizedSql instance, so the clone equals the original under Equals.
      return new PassthruRdbQuery(EntityType, ParameterizedSql);
    }

    ///<summary>
    /// Determine if another object is equal to this instance of <see cref="PassthruRdbQuery"/>
    /// </summary>
    ///<param name="pObject">Object to test for equality with this instance</param>
    ///<returns><c>true</c> if object is a <see cref="PassthruRdbQuery"/> with the same <see cref="EntityType"/> and the same <see cref="PassthruRdbQuery.ParameterizedSql"/> instance.  Returns <c>false</c> otherwise</returns>
    public override bool Equals(object pObject) {
      PassthruRdbQuery passthruRdbQuery = pObject as PassthruRdbQuery;
      if (passthruRdbQuery == null)
        return false;
      if (passthruRdbQuery.EntityType != EntityType)
        return false;
      // Compares by reference: two queries with the same SQL text in different instances are not
      // equal.
      if (((object)passthruRdbQuery.ParameterizedSql != (object)ParameterizedSql))
        return false;
      return true;
    }

    ///<summary>
    /// Return the hash code of this <see cref="PassthruRdbQuery"/>
    /// </summary>
    ///<returns>Hash code of this instance of <see cref="PassthruRdbQuery"/></returns>
    public override int GetHashCode() {
      // Throws when ParameterizedSql is null, even though Equals treats two null SQL values as
      // equal.
      return this.EntityType.GetHashCode() ^ ParameterizedSql.GetHashCode();
    }

    ///<summary>
    /// Returns a string that represents this <see cref="PassthruRdbQuery"/>
    /// </summary>
    ///<returns>
    /// The string  "PassthruRdbQuery: [" followed by the <see cref="Type.Name">simple type name</see> of this instances <see cref="EntityType"/>, followed by "] ", followed lastly by the <see cref="ParameterizedSql"/> 
    ///</returns>
    public override String ToString() {
      StringBuilder sb = new StringBuilder();
      sb.Append("PassthruRdbQuery: [");
      sb.Append(EntityType.Name);
      sb.Append("] ");
      sb.Append(ParameterizedSql);
      return sb.ToString();
    }

    #endregion

    #region FindRows

    ///<summary>
    /// Exists only to fufill IEntityQuery contract
    /// </summary>
    ///<returns>
    /// Zero length <see cref="DataRow"/> []
    ///</returns>
    public virtual DataRow[] FindRows(PersistenceManager pHelper) {
      // Passthru queries never read from the cache, so no rows can be found there.
      return new DataRow[0];
    }
    #endregion

    #region Fetch

    ///<summary>
    /// Queries the database with the <see cref="ParameterizedSql"/>
    /// used to construct the class and replaces the contents of the supplied <see cref="DataSet"> data set </see>.
    /// </summary>
    /// <param name="pDataSet">The <see cref="DataSet">data set</see> to receive the <see cref="DataRow">data rows</see>.</param>
    ///<param name="pDataSourceKey">The fully specified <see cref="RdbKey"/> that identifies the Rdb datasource.</param>
    public void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey) {
      this.Fetch(pDataSet, pDataSourceKey, null);
    }

    /// <summary>
    /// Same as Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey), using the supplied session.
    /// </summary>
    /// <param name="pDataSet">The dataset to receive the fetched rows.</param>
    /// <param name="pDataSourceKey">The RdbKey representing the DataSource to query.</param>
    /// <param name="pGarvinexSession">A valid session connected to a server.</param>
    public void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey, Session pGarvinexSession) {
      // A null key throws NullReferenceException when the message is built, because it reads
      // pDataSourceKey.Name.
      if (!(pDataSourceKey is RdbKey))
        throw new NotSupportedException("Unable to fetch using DataSourceKey: '" +
          pDataSourceKey.Name + "' - not an RdbKey");
      // Translate the data source key into a helper which can talk to the underlying datasource
      using (RdbQuerySqlFormatter formatter = new RdbQuerySqlFormatter(
        ((RdbKey)pDataSourceKey).AdoHelper, QueryStrategy.TransactionSettings, pGarvinexSession)) {
          formatter.Fetch (this.mEntityType, pDataSet, this.mParameterizedSql, CommandTimeout);
      }
    }

    #endregion

    /// <summary>
    /// A Passthru query may not be in the cache, because it does not return a useful result and so
    /// can not be compared to such a result for validity.
    /// </summary>
    public virtual bool InQueryCache(QueryCache pQueryCache) { return false; }

    /// <summary>
    /// A Passthru query may not be in the cache, because it does not return a useful result and so
    /// can not be compared to such a result for validity.
    /// </summary>
    public virtual void AddToQueryCache(QueryCache pQueryCache) { }

    #region IMakeDynamic Interface
    ///<exclude/>
    void IMakeDynamic.MakeSerializable() {
      // Leaves the type null for serialization; IMakeDynamic.Reset must put it back before
      // EntityType is used again.
      mEntityType = null;
    }
    ///<exclude/>
    void IMakeDynamic.Reset(Type pType) {
      this.mEntityType = pType;
    }
    #endregion
  }
}
