using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Text;
using FensaFen.Util;
using FensaFen.Rdb;
using FensaFen.Persistence;
using Garvinex.Server.SessionManagement;

namespace FensaFen.Persistence.Rdb {
  /// <summary>
  /// RdbQuery implementation that retrieves data from DataSource based on CommandText
  /// executed against the specified <c>DbConnection</c>.
  /// </summary>
  [Serializable()]
  public class StoredProcRdbQuery : IEntityQuery, ICloneable, IMakeDynamic {
    internal class DbCommandBuilder : IDbSelectCommandBuilder {
      public DbCommandBuilder(StoredProcRdbQuery pParentQuery, Session pEnvioSession) {
        mParentQuery = pParentQuery;
        mEnvioSession = pEnvioSession;
      }

      private readonly StoredProcRdbQuery mParentQuery;
      private readonly Session mEnvioSession;

      #region IDbSelectCommandBuilder Members

      private string mSqlStatement = "";

      public void UpdateDbCommand(System.Data.Common.DbCommand pCommand, AdoHelper pAdoHelper) {

        if (pAdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.SqlCe) {
          throw new FensaFenException("SQL Server Compact Edition doesn't support Stored Procedures");
        }
          
        // Set up and execute CommandText
        pCommand.CommandType = System.Data.CommandType.StoredProcedure;
        pCommand.CommandText = pAdoHelper.ProviderHelper.FormatIdentifier(this.mParentQuery.mOwnerName, this.mParentQuery.mProcedureName);

        if (this.mParentQuery.CommandTimeout != 0) {
          pCommand.CommandTimeout = this.mParentQuery.CommandTimeout;
        }

        pAdoHelper.CopyParameters(this.mParentQuery.mParameters, pCommand.Parameters);


        // Need to generate our mSqlStatement for logging purposes
        StringBuilder sb = new StringBuilder(256);
        sb.AppendFormat("Sql:EXEC ").Append(pCommand.CommandText).Append(" Params:");
        Boolean appendComma = false;

        Boolean hasCompanyIdInjected = false;
        Boolean hasSubscriberIdInjected = false;

        foreach (DbParameter param in pCommand.Parameters) {

          switch (param.ParameterName) {
            case "@SubscriberCompanyID": {
                if (mEnvioSession.SubscriberCompanyId == Guid.Empty) {
                    String msg = "Envio session contains Guid.Empty for SubscriberCompanyId while injecting Subscriber into " + this.mParentQuery.EntityType.FullName;
                    Log.Error(msg);
                    throw new InvalidCastException(msg);
                }
                param.Value = mEnvioSession.SubscriberCompanyId;
                hasCompanyIdInjected = true;
              break;
            }
            case "@SubscriberID": {
                if (mEnvioSession.SubscriberId == Guid.Empty) {
                  String msg = "Envio session contains Guid.Empty for SubscriberID while injecting Subscriber into " + this.mParentQuery.EntityType.FullName;
                  Log.Error(msg);
                  throw new InvalidCastException(msg);
                }
                param.Value = mEnvioSession.SubscriberId;
                hasSubscriberIdInjected = true;
              break;
            }
          }

          if (param.ParameterName == "@RETURN_VALUE") {
            continue;
          }

          if (appendComma) {
            sb.Append(" ,");
          }

          appendComma = true;

          switch (param.DbType) {
            case DbType.AnsiString:
            case DbType.Binary:
            case DbType.Date:
            case DbType.DateTime:
            case DbType.Guid:
            case DbType.Object:
            case DbType.AnsiStringFixedLength:
            case DbType.StringFixedLength:
            case DbType.DateTime2:
            case DbType.DateTimeOffset:
              sb.Append(param.ParameterName).Append("='").Append(param.Value).Append("'");
              break;
            default:
              sb.Append(param.ParameterName).Append("=").Append(param.Value);
              break;
          }
        }

        mSqlStatement = sb.ToString();

        // Must inject subscriber into stored proc call.  Otherwise, we don't return it.
        switch (SubscriberInjection.GetEntitySubscriberInjection(this.mParentQuery.EntityType)) {
          
          // Can safely ignore CompanyId
          case SubscriberInjectionEnum.IgnoreCompanyId:
              if (!hasSubscriberIdInjected) {
                  String msg = "Security Issue in StoredProcRdbQuery.UpdateDbCommand! SubscriberId injection failed for " + this.mParentQuery.EntityType.FullName;
                  Log.Error(msg);
                  throw new FensaFenException(msg);
              }
              break;


          // Are required to ensure CompanyId was injected
          case SubscriberInjectionEnum.Required:
          case SubscriberInjectionEnum.NotUsingSubscriber:
              if (!hasCompanyIdInjected) {
                String msg = "Security Issue in StoredProcRdbQuery.UpdateDbCommand! SubscriberCompanyId injection failed for " + this.mParentQuery.EntityType.FullName;
                Log.Error(msg);
                throw new FensaFenException(msg);
              }
              break;
          default: {
              String msg = "Potential Security Issue in StoredProcRdbQuery.UpdateDbCommand! Subscriber/Security injection was bypassed for " + this.mParentQuery.EntityType.FullName;
              Log.Warn(msg);
              break;
          }

        }
        
      }

      public string SQL {
        get { return mSqlStatement; }
      }
      #endregion
    }


    #region Data and Constructors
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    private Type mEntityType;
    private string mOwnerName;
    private string mProcedureName;
    private List<RdbParameter> mParameters;
    private int mCommandTimeout;

    /// <summary>
    /// Collection of parameters to be passed in the query.
    /// </summary>
    public List<RdbParameter> Parameters {
      get { return this.mParameters; }
      set { this.mParameters = value;}
    }

    /// <summary>
    /// Database owner name
    /// </summary>
    public string OwnerName {
      get { return mOwnerName; }
      set { mOwnerName = value;}
    }

    /// <summary>
    /// Stored Procedure to call
    /// </summary>
    public string ProcedureName {
      get { return mProcedureName; }
      set { mProcedureName = value; }
    }

    /// <summary>
    /// Entity type
    /// </summary>
    public Type EntityType {
      get { return mEntityType; }
    }

    /// <summary>
    /// Overrides <c>QueryStrategy</c> so that it may only be set to
    /// <see cref="FensaFen.Persistence.FetchStrategy.DataSourceOnly">FetchStrategy.DataSourceOnly</see>.
    /// </summary>
    public FensaFen.Persistence.QueryStrategy QueryStrategy {
      get { return this.mQueryStrategy; }
      set { 
        if (value != null) {
          if (value.FetchStrategy != FetchStrategy.DataSourceOnly) {
            throw new FensaFenException("FetchStrategy for StoredProcRdbQuery must be Datasource only");
          } else {
              this.mQueryStrategy = value;
          }
        }
      }
    }

    private QueryStrategy mQueryStrategy = Persistence.QueryStrategy.DataSourceOnly;

    /// <summary>
    /// Command execution timeout
    /// </summary>
    public int CommandTimeout {
      get { return this.mCommandTimeout; }
      set { this.mCommandTimeout = value; }
    }
 
    /// <summary>
    /// Specify whether query should return rows.  Derived queries that return data rows should override
    /// to return <see cref="FindRowsResultMode.DataRow"/>.  Base returns '<see cref="FindRowsResultMode.None"/>.'
    /// </summary>
    public virtual FindRowsResultMode FindRowsResultMode {
      get { return FindRowsResultMode.None; }
    }

    /// <summary>
    /// Constructor that sets the initial parameters.
    /// </summary>
    /// <param name="pOwnerName">Owner name</param>
    /// <param name="pProcedureName">Procedure name</param>
    /// <param name="pEntityType">Type of entities returned from this query.</param>
    public StoredProcRdbQuery(string pOwnerName, string pProcedureName, Type pEntityType) {
      if (!typeof(Entity).IsAssignableFrom(pEntityType)) {
        throw new FensaFenException("Entity type must derive from Entity");
      }
      this.mOwnerName = pOwnerName;
      this.mProcedureName = pProcedureName;
      this.mEntityType = pEntityType;

      mParameters = new List<RdbParameter>();

    }

    /// <summary>
    /// Return a deep clone of the query.
    /// </summary>
    /// <returns>Cloned copy of the presisting instance.</returns>
    public virtual object Clone() {

      StoredProcRdbQuery newQuery = new StoredProcRdbQuery(this.mOwnerName, this.mProcedureName, this.EntityType);
      foreach (RdbParameter parameter in this.Parameters) {
        newQuery.Parameters.Add(new RdbParameter(parameter));
      }

      return newQuery;

    }

    /// <summary>
    /// Compare to object and determine whether they are equal.
    /// </summary>
    /// <param name="pObject">Object to compare with.</param>
    /// <returns>True if equal based on entity type, procedure name and parameters; false otherwise.</returns>
    public override bool Equals(object pObject) {
      StoredProcRdbQuery otherQuery = pObject as StoredProcRdbQuery;
      if (otherQuery == null) {
        return false;
      }

      if (otherQuery.EntityType != this.EntityType) {
        return false;
      }

      if (otherQuery.mProcedureName != this.mProcedureName) {
        return false;
      }
     
      if (!CollectionFns.Equals(otherQuery.mParameters, this.mParameters)) {
        return false;
      }
     
      return true;
    }

    /// <summary>
    /// Return a hashcode based type and parameters.
    /// </summary>
    /// <returns>Hash code for this query instances.</returns>
    public override int GetHashCode() {
      return this.EntityType.GetHashCode() ^ this.mProcedureName.GetHashCode() ^ CollectionFns.GetHashCode(this.mParameters);
    }

    /// <summary>
    /// Return string representation for the query.
    /// </summary>
    /// <returns>String for this instance.</returns>
    public override string ToString() {
      StringBuilder sb = new StringBuilder();
      sb.Append("StoredProcRdbQuery: [");
      sb.Append(this.EntityType.Name);
      sb.Append("] ");
      sb.Append(this.mProcedureName);
      return sb.ToString();
    }
    #endregion

    #region FindRows

    /// <summary>
    /// Query method returning <c>DataRow[]</c> containing rows related to this query.
    /// The base implementation returns an empty array.
    /// </summary>
    /// <param name="pHelper">Helper containing the <c>DataSourceKey</c> and <c>MetaData.</c></param>
    /// <returns>Array of DataRows for the rows in this query.</returns>
    public virtual DataRow[] FindRows(PersistenceManager pHelper) {
      return new DataRow[0];
    }

    #endregion

    #region Implementation of IEntityQuery
    /// <summary>
    /// Fetches the entities from the database or other datasource and places them in the
    /// supplied <c>DataSet</c> based on the <c>IEntityQuery</c> implementations'
    /// strategies for returning the correct values.
    /// </summary>
    /// <param name="pDataSet">DataSet instance to place the entities into.</param>
    /// <param name="pDataSourceKey">Datasource key related to the database.</param>
    public virtual void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey) {
        this.Fetch(pDataSet, pDataSourceKey, null);
    }

    /// <summary>
    /// Fetches the entities from the database or other datasource and places them in the
    /// supplied <c>DataSet</c> based on the <c>IEntityQuery</c> implementations'
    /// strategies for returning the correct values.
    /// </summary>
    /// <param name="pDataSet">DataSet instance to place the entities into.</param>
    /// <param name="pDataSourceKey">Datasource key related to the database.</param>
    /// <param name="pEnvioSession">Envio Session for injecting Subscribers into sql execution.</param>
    public virtual void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey, Session pEnvioSession) {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.StoredProcs);

      RdbKey rdbKey = (RdbKey)pDataSourceKey;
      AdoHelper adoHelper = rdbKey.AdoHelper;       

      // Inject required params
      // Command builder generates SQL SP command as well as injects Subscriber
      IDbSelectCommandBuilder commandBuilder = new DbCommandBuilder(this, pEnvioSession);

      using (RdbQuerySqlFormatter formatterObj = new RdbQuerySqlFormatter(adoHelper, this.QueryStrategy.TransactionSettings, pEnvioSession)) {
        formatterObj.Fetch(EntityType, pDataSet, commandBuilder);
      }
    }
    #endregion

    #region Query cache

    /// <summary>
    /// Identifies whether query has be "seen" previously.
    /// </summary>
    /// <param name="pQueryCache">Query Cache instance.</param>
    /// <returns>True of query exists in cache; false otherwise.</returns>
    public virtual bool InQueryCache(QueryCache pQueryCache) {
      return false;
    }

    /// <summary>
    /// Stores this query in the supplied querycache.
    /// </summary>
    /// <param name="pQueryCache">Query Cache instance.</param>
    public virtual void AddToQueryCache(QueryCache pQueryCache) {
    }
    #endregion

    #region IMakeDynamic implementation
    void IMakeDynamic.MakeSerializable() {
        this.mEntityType = null;
    }

    void IMakeDynamic.Reset(Type pType) {
        this.mEntityType = pType;
    }
    #endregion
  }
}
