using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

using FensaFen.Rdb;
using FensaFen.Util;

using Garvinex.Server.SessionManagement;

using log4net;

namespace FensaFen.Persistence.Server {

  /// <summary>
  ///   Provides adapters for fetching, saving, and refetching entity data to and from a <see cref="RdbDataSource">relational data store</see>. 
  /// </summary>
  /// <remarks>
  ///   An implementation of <see cref="IAdapterProvider"/> that provides ADO.NET adapters for fetching, saving, and refetching entity data from a <see cref="RdbDataSource">relational data store</see>. This provider is normally registered with an <see cref="IPersistenceService"/> via the <see cref="IPersistenceService.RegisterAdapterProviderType"/> method.  The <see cref="TypeMatchRule">type match rule</see> in this registration determines which entity data source key types can use this particular adapter provider type.
  /// </remarks>
  public class RdbAdapterProvider : IAdapterProvider {
    private AdoHelper mAdoHelper;
    private Rdb.RdbQuerySqlFormatter mSqlFormatter;
    private Type mEntityType;
    private Dictionary<string, DataRow> mSchemaRowMap;
    private EntityTable mRdbTable;
    private DbDataAdapter mAdapter;

    private Session mGarvinexSession;

    private static log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    // =========  PROPERTIES ======

    /// <summary>
    ///     Gets the entity types supported by this adapter provider.
    /// </summary>
    /// <value>
    ///   Always returns null because any entity type is potentially supported by this adapter provider.
    /// </value>
    /// <remarks>
    ///   The underlying type of the entity data source key may also affect supported entity types, as described in the <see cref="IAdapterProvider.SupportedEntityTypes"/> topic.
    /// </remarks>
    public Type[] SupportedEntityTypes {
      get { return null; }
    }

    /// <summary>
    ///   Gets the entity type for which this adapter provider was initialized.
    /// </summary>
    /// <remarks>
    /// This <see cref="IAdapterProvider"/> only supports entity types that are assignable to this type.
    /// </remarks>
    public Type EntityType {
      get { return mEntityType; }
    }

    /// <summary>
    /// Gets the data adapter for this adapter provider.
    /// </summary>
    public IDataAdapter DataAdapter {
      get { return mAdapter; }
    }

    // Not part of IAdapterProvider but may be used by DataLoader classes.
    /// <summary>
    /// Gets the <see cref="EntityTable"/> initialized by this adapter provider.
    /// </summary>
    public DataTable TemplateDataTable {
      get { return mRdbTable; }
    }

    #region Public Methods

    private StringBuilder mStringBuilder = new StringBuilder(1000);
    private string mDateTimeNowString = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff");

    public RdbAdapterProvider(Session pGarvinexSession) {
      if (pGarvinexSession == null) {
        throw new ArgumentNullException("pGarvinexSession");
      }
      mGarvinexSession = pGarvinexSession;
    }

    /// <summary>
    /// Initializes the adapter provider to handle an entity type and an entity data source key.
    /// </summary>
    public void Initialize(Type pEntityType, IDataSourceKey pDataSourceKey) {
      if (!(pDataSourceKey is RdbKey)) {
        throw new ArgumentException("Incorrect AdapterProvider for this datasource");
      }
      RdbKey rdbDSKey = (RdbKey)pDataSourceKey;

      mEntityType = pEntityType;
      mAdoHelper = (rdbDSKey).AdoHelper;
      mSqlFormatter = new Rdb.RdbQuerySqlFormatter(mAdoHelper, mGarvinexSession);

      mAdapter = CreateAdapter();
    }

    /// <summary>
    ///   Refetches from the specified data adapter into the specified destination table.
    /// </summary>
    /// <remarks>
    ///   This method will refetch from the data source using the refetch keys and refetch parameters accessible from the query option parameters and execution parameters on the source data table. See <see href="fb_ref_datamidtier#Refetch">Refetching Entities</see> for more details.
    /// </remarks>
    public virtual void Refetch(IDataAdapter pAdapter, DataTable pSourceTable, DataTable pDestTable) {
      DbDataAdapter dataAdapter = (DbDataAdapter)pAdapter;
      // Note that this creates a copy of the refetch parameters - so any changes to the source table
      // mParams will not affect the params below.
      IList<EntityQuery> eQuerys = EntityQueryBuilder.BuildRefetchQueries(pSourceTable.Rows, 50);
      IDbCommand selectCommand = dataAdapter.SelectCommand;
      foreach (EntityQuery eQuery in eQuerys) {
        String extension = DataSourceResolver.GetDataSourceExtension(mAdoHelper.RdbKey);
        eQuery.UpdateUnderlyingTypes(extension);
        ParameterizedSql parameterizedSql = mSqlFormatter.BuildSqlSelect(eQuery);
        selectCommand.CommandText = parameterizedSql.Sql;
        mAdoHelper.CopyParameters(parameterizedSql.Parameters, selectCommand.Parameters);
        DataTable refetchTable = pDestTable.Clone();
        dataAdapter.Fill(refetchTable);
        if (mAdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.Oracle && refetchTable.Columns.Contains("ROWID")) {
          refetchTable.Columns.Remove("ROWID");
        }
        if (pDestTable.HasErrors) {
          // create new table to hold entities not returned by query (i.e. they have been deleted).
          // set them aside and then move them back into the final table along with the items refetched from
          // the data source.
          DataTable missingEntityTable = pDestTable.Clone();
          foreach (DataRow row in new IterIsolate(pDestTable.Rows)) {
            if (row.HasErrors) {
              missingEntityTable.ImportRow(row);
            }
          }
          pDestTable.Merge(refetchTable);
          pDestTable.Merge(missingEntityTable);
        }
        else {
          pDestTable.Merge(refetchTable);
        }
      }
    }
    #endregion

    #region Initialize DataAdapter Methods

    private DbDataAdapter CreateAdapter() {
      String dataSourceExt = DataSourceResolver.GetDataSourceExtension(mAdoHelper.RdbKey);

      // Need to do this here because we also want to update columns in EntityTypeInfo.
      mRdbTable = EntityTypeInfo.GetPrototypeTable(mEntityType, dataSourceExt);

      // updates DS Column and Table  names for Source mapping.
      mRdbTable.UpdateSourceMapping(mAdoHelper.RdbKey);

      if (!mRdbTable.IsSchemaInitialized && mRdbTable.TableMappingInfo.SchemaInitializationMode == SchemaInitializationMode.ForCreateFromDataGrid) {
        // create a new instance - so the original prototype is unmodified.
        mRdbTable = EntityTable.CreateTable(mEntityType);
      }

      IDbDataAdapter adapter;
      using (DbConnection connection = mAdoHelper.CreateDbConnection(true)) {
        connection.Open();
        IDbCommand selectCommand = InitializeSelectCommand(connection);
        InitializeSchemaTable(selectCommand);
        adapter = mAdoHelper.CreateDbDataAdapter();
        adapter.MissingSchemaAction = MissingSchemaAction.Ignore;
        adapter.SelectCommand = selectCommand;

        mRdbTable.UpdateSourceMapping(mAdoHelper.RdbKey); // updates DS Column and Table  names for Source mapping.
        object tableMapping = ((ICloneable)mRdbTable.TableMapping).Clone();
        adapter.TableMappings.Add(tableMapping);

        ((DbDataAdapter)adapter).Fill(mRdbTable);

        if (mAdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.Oracle && mRdbTable.Columns.Contains("ROWID")) {
          mRdbTable.Columns.Remove("ROWID");
        }
        if (mRdbTable.Columns.Contains("AltID")) {
          mRdbTable.Columns.Remove("AltID");
        }

        mRdbTable.UpdateTableMappingForMissingColumns();
        mRdbTable.UpdateSchemaFromMap();
        mRdbTable.IsSchemaInitialized = true;
        // so that prototype table has the new schema and table mapping as above
        EntityTypeInfo.SetPrototypeTable(mRdbTable, dataSourceExt);

        adapter.UpdateCommand = mAdoHelper.CreateDbCommand(connection);
        InitializeUpdateCommand(adapter.UpdateCommand);
        adapter.InsertCommand = mAdoHelper.CreateDbCommand(connection);
        InitializeInsertCommand(adapter.InsertCommand);
        adapter.DeleteCommand = mAdoHelper.CreateDbCommand(connection);
        InitializeDeleteCommand(adapter.DeleteCommand);
      }
      return (DbDataAdapter)adapter;
    }

    private void InitializeSchemaTable(IDbCommand pSelectCommand) {
      using (IDataReader reader = pSelectCommand.ExecuteReader(CommandBehavior.KeyInfo)) {
        DataTable schemaTable = reader.GetSchemaTable();
        mSchemaRowMap = new Dictionary<string, DataRow>();
        foreach (DataRow schemaRow in schemaTable.Rows) {
          String colName = (String)(schemaRow["ColumnName"]);
          mSchemaRowMap[colName] = schemaRow;
        }
      }
    }

    /// <summary/>
    private DbCommand InitializeSelectCommand(DbConnection pConnection) {
      EntityQuery qry = new EntityQuery(mEntityType);
      ParameterizedSql selectSql = mSqlFormatter.BuildSqlSelect(qry);
      selectSql = new ParameterizedSql(AdoHelper.AddWhereClause(selectSql.Sql, "1=0"), selectSql.Parameters);

      DbCommand selectCommand = mAdoHelper.CreateDbCommand(pConnection, selectSql);
      selectCommand.CommandType = CommandType.Text;
      return selectCommand;
    }

    /// <summary/>
    protected virtual void InitializeInsertCommand(IDbCommand pCommand) {
      String sqlInsert;
      IDataParameter[] parameters;

      BuildSqlInsert(out sqlInsert, out parameters);
      InitializeCommand(pCommand, sqlInsert, parameters, UpdateRowSource.None);
    }

    /// <summary/>
    protected virtual void InitializeUpdateCommand(IDbCommand pCommand) {
      String sqlUpdate;
      IDataParameter[] parameters;

      BuildSqlUpdate(out sqlUpdate, out parameters);
      InitializeCommand(pCommand, sqlUpdate, parameters, UpdateRowSource.None);
    }

    /// <summary/>
    protected virtual void InitializeDeleteCommand(IDbCommand pCommand) {
      String sqlDelete;
      IDataParameter[] parameters;

      BuildSqlDelete(out sqlDelete, out parameters);
      InitializeCommand(pCommand, sqlDelete, parameters, UpdateRowSource.None);
    }

    private void BuildSqlUpdate(out String pSqlUpdate, out IDataParameter[] pParameters) {
      IColumnMappingCollection columnMappings = mRdbTable.TableMapping.ColumnMappings;
      Dictionary<string, string> columnUpdateMap = mRdbTable.TableMappingInfo.ColumnUpdateMap;

      //  building the parameter list
      int MaxWhereCriteriaParameterCount = 20;
      List<IDataParameter> parameters = new List<IDataParameter>(columnMappings.Count + MaxWhereCriteriaParameterCount);
      List<String> updateColSqlList = new List<string>(columnMappings.Count);
      DataColumnCollection dataSetColumns = mRdbTable.Columns;
      int nextParameterId = 1;
      foreach (DataColumn column in dataSetColumns) {
        IColumnMapping mapping = columnMappings.GetByDataSetColumn(column.ColumnName);

        // Ignore columns that: are autoincremented, or are readonly
        // also ignore Garvinex.  Do not specialize Garvinex Columns in Garvinex itself.   These are processed AS WHERE Criteria

        string value = null;
        if (!column.AutoIncrement 
          && !column.ReadOnly
          && column.ColumnName != "SubscriberCompanyID"
          && column.ColumnName != "SubscriberID"
          && column.ColumnName != "CrtnTs"
          && column.ColumnName != "CrtnUsrId") {
          if (column.ColumnName == "ModTs") {
            updateColSqlList.Add(String.Format("{0} = '{1}'", mAdoHelper.ProviderHelper.FormatIdentifier(mapping.SourceColumn), mDateTimeNowString));
            continue;
          }
          else if (column.ColumnName == "ModUsrId") {
            updateColSqlList.Add(String.Format("{0} = '{1}'", mAdoHelper.ProviderHelper.FormatIdentifier(mapping.SourceColumn), EscapeSqlLiteral(mGarvinexSession.UserId)));
            continue;
          }
          else {
            EntityColumn eCol = EntityColumn.GetEntityColumn(mRdbTable.RowType, column.ColumnName);
            if (eCol == null || (eCol.SourceAccessType != DataSourceAccessType.Create
                && eCol.SourceAccessType != DataSourceAccessType.ReadOnly)) {


              columnUpdateMap.TryGetValue(column.ColumnName, out value);
              String columnSql = mAdoHelper.ProviderHelper.FormatIdentifier(mapping.SourceColumn);
              if (value != null) {
                updateColSqlList.Add(columnSql + " = " + value);
              }
              else {
                DbParameter parameter = CreateDbParameter(column, mapping.SourceColumn, DataRowVersion.Current, null, ref nextParameterId);
                updateColSqlList.Add(columnSql + " = " + mAdoHelper.GetParameterPlaceholderName(parameter));
                parameters.Add(parameter);
              }
            }
          }
        }
      }

      mStringBuilder.Clear();
      mStringBuilder.Append("update ");
      mStringBuilder.Append(mSqlFormatter.QualifyTableName(mRdbTable));
      mStringBuilder.Append(" set ");
      mStringBuilder.Append(String.Join(",", updateColSqlList.ToArray()));
      AppendSqlWhere(mStringBuilder, parameters);

      pSqlUpdate = mStringBuilder.ToString();
      pParameters = parameters.ToArray();
    }

    private void BuildSqlInsert(out String pSqlInsert, out IDataParameter[] pParameters) {
      // ADDED TO PREVENT LIST BEING REALLOCATED AS GROWS TO SIZE ON LARGE INSERTS.   WAS USING STRINGBUILDER ELSEWHERE FOR LARGE INSERT.
      DataColumnMappingCollection columnMappings = mRdbTable.TableMapping.ColumnMappings;
      Dictionary<string, string> columnInsertMap = mRdbTable.TableMappingInfo.ColumnInsertMap;

      DataColumnCollection dataSetColumns = mRdbTable.Columns;
      // building the parameter list
      List<IDataParameter> parameters = new List<IDataParameter>(columnMappings.Count + 10);
      ArrayList primaryKeys = ArrayList.Adapter(mRdbTable.PrimaryKey);
      List<String> insertColSqlList = new List<string>(columnMappings.Count);
      List<String> insertColValueSqlList = new List<string>(columnMappings.Count);
      int nextParameterId = 1;
      Boolean foundSubscriberKey = false;
      Boolean foundSecurityKey = false;

      foreach (DataColumnMapping mapping in columnMappings) {
        DataColumn column = dataSetColumns[mapping.DataSetColumn];
        if (column != null && (!column.AutoIncrement || primaryKeys.Contains(column))) {
          EntityColumn eCol = EntityColumn.GetEntityColumn(mRdbTable.RowType, column.ColumnName);
          if (eCol == null || (eCol.SourceAccessType != DataSourceAccessType.Create
              && eCol.SourceAccessType != DataSourceAccessType.ReadOnly)) {

            string value = null;
            columnInsertMap.TryGetValue(column.ColumnName, out value);
            if (column.ColumnName == "SubscriberCompanyID") {
              foundSubscriberKey = true;
              insertColValueSqlList.Add(String.Format("'{0}'", mGarvinexSession.SubscriberCompanyId));
            }
            else if (column.ColumnName == "SubscriberID") {
              foundSecurityKey = true;
              insertColValueSqlList.Add(String.Format("'{0}'", mGarvinexSession.SubscriberId));
            }
            else if (column.ColumnName == "CrtnTs" || column.ColumnName == "ModTs") {
              insertColValueSqlList.Add("'" + mDateTimeNowString + "'");
            }
            else if (column.ColumnName == "CrtnUsrId" || column.ColumnName == "ModUsrId") {
              insertColValueSqlList.Add(String.Format("'{0}'", EscapeSqlLiteral(mGarvinexSession.UserId)));
            }
            else if (value != null && !column.AutoIncrement) {
              insertColValueSqlList.Add(value);
            }
            else {
              DbParameter parameter = CreateDbParameter(column, mapping.SourceColumn, DataRowVersion.Current, null, ref nextParameterId);
              insertColValueSqlList.Add(mAdoHelper.GetParameterPlaceholderName(parameter));
              parameters.Add(parameter);
            }
            String columnSql = mAdoHelper.ProviderHelper.FormatIdentifier(mapping.SourceColumn);
            insertColSqlList.Add(columnSql);
          }
        }
      }

      switch (SubscriberInjection.GetEntitySubscriberInjection(mEntityType)) {
        case SubscriberInjectionEnum.CompanyId:
          if (foundSubscriberKey) {
            Log.Error("Potential configuration Issue RdbAdapterProvider.BuildSqlInsert! Attempting to inject SubscriberCompanyId into " +
              mEntityType.FullName + " but the field already exists.  Check the entity's SubscriberInjection attribute");
          } else {
            if (mGarvinexSession.SubscriberCompanyId == Guid.Empty) {
              string errMsg = "Garvinex session contains Guid.Empty for SubscriberCompanyID while injecting Subscriber into " + mEntityType.FullName;
              Log.Error(errMsg);
              throw new System.InvalidCastException(errMsg);
            }
            insertColSqlList.Add(mAdoHelper.ProviderHelper.FormatIdentifier("SubscriberCompanyID"));
            insertColValueSqlList.Add(String.Format("'{0}'", mGarvinexSession.SubscriberCompanyId));
          }
          break;
        case SubscriberInjectionEnum.Id:
          if (foundSecurityKey) {
            Log.Error("Potential configuration Issue RdbAdapterProvider.BuildSqlInsert! Attempting to inject SubscriberId into " +
              mEntityType.FullName + " but the field already exists.  Check the entity's SubscriberInjection attribute");
          } else {
            if (mGarvinexSession.SubscriberId == Guid.Empty) {
              string errMsg = "Garvinex session contains Guid.Empty for SubscriberID while injecting Subscriber into " + mEntityType.FullName;
              Log.Error(errMsg);
              throw new System.InvalidCastException(errMsg);
            }
            insertColSqlList.Add(mAdoHelper.ProviderHelper.FormatIdentifier("SubscriberID"));
            insertColValueSqlList.Add(String.Format("'{0}'", mGarvinexSession.SubscriberId));
          }
          break;
        case SubscriberInjectionEnum.Bypass:
        default:
          Log.Warn("Potential Security Issue RdbAdapterProvider.BuildSqlInsert! Subscriber/Security injection was explicitly bypassed for " + mEntityType.FullName);
          break;
      }

      mStringBuilder.Clear();
      mStringBuilder.Append("insert into ");
      mStringBuilder.Append(GetInsertTableName());
      mStringBuilder.Append(" ( ");
      mStringBuilder.Append(String.Join(",", insertColSqlList.ToArray()));
      mStringBuilder.Append(" ) values ( ");
      mStringBuilder.Append(String.Join(",", insertColValueSqlList.ToArray()));
      mStringBuilder.Append(")");

      pSqlInsert = mStringBuilder.ToString();
      pParameters = parameters.ToArray();
    }

    private static string EscapeSqlLiteral(object pValue) {
      return Convert.ToString(pValue).Replace("'", "''");
    }

    private string GetInsertTableName() {
      string tableName = mSqlFormatter.QualifyTableName(mRdbTable);
      if (mAdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.SqlServer ||
          mAdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.SqlCompact) {
        if (mRdbTable.HasAutoIncrementPrimaryKey && mAdoHelper.RdbKey.UseSqlIdentityProc) {
          return Rdb.SqlServerIdentityGeneratorProc.GetTempTableName(tableName);
        }
      }
      return tableName;
    }

    private void BuildSqlDelete(out String pSqlDelete, out IDataParameter[] pParameters) {
      List<IDataParameter> parameterList = new List<IDataParameter>(10);

      mStringBuilder.Clear();
      mStringBuilder.Append("delete from  ");
      mStringBuilder.Append(mSqlFormatter.QualifyTableName(mRdbTable));
      AppendSqlWhere(mStringBuilder, parameterList);

      pSqlDelete = mStringBuilder.ToString();
      pParameters = parameterList.ToArray();
    }

    private void AppendSqlWhere(StringBuilder pSqlExpr, IList<IDataParameter> pParameters) {
      IColumnMappingCollection columnMappings = mRdbTable.TableMapping.ColumnMappings;

      List<String> whereSqlList = new List<string>(10);
      // building the parameter list
      int nextParameterId = 1;
      foreach (DataColumn column in mRdbTable.PrimaryKey) {
        IColumnMapping mapping = (IColumnMapping)columnMappings.GetByDataSetColumn(column.ColumnName);
        DbParameter orgParameter = CreateDbParameter(column, mapping.SourceColumn, DataRowVersion.Original, "original_", ref nextParameterId);
        String columnSql = mAdoHelper.ProviderHelper.FormatIdentifier(mapping.SourceColumn);
        whereSqlList.Add(columnSql + " = " + mAdoHelper.GetParameterPlaceholderName(orgParameter));
        pParameters.Add(orgParameter);
      }

      switch (SubscriberInjection.GetEntitySubscriberInjection(mEntityType)) {
        case SubscriberInjectionEnum.CompanyId:
          if (mGarvinexSession.SubscriberCompanyId == Guid.Empty) {
            string errMsg = "Garvinex session contains Guid.Empty for SubscriberCompanyID while injecting Subscriber into " + mEntityType.FullName;
            Log.Error(errMsg);
            throw new System.InvalidCastException(errMsg);
          }
          whereSqlList.Add(String.Format("{0} = '{1}'", mAdoHelper.ProviderHelper.FormatIdentifier("SubscriberCompanyID"), mGarvinexSession.SubscriberCompanyId));
          break;
        case SubscriberInjectionEnum.Id:
          if (mGarvinexSession.SubscriberId == Guid.Empty) {
            string errMsg = "Garvinex session contains Guid.Empty for SubscriberID while injecting Subscriber into " + mEntityType.FullName;
            Log.Error(errMsg);
            throw new System.InvalidCastException(errMsg);
          }
          whereSqlList.Add(String.Format("{0} = '{1}'", mAdoHelper.ProviderHelper.FormatIdentifier("SubscriberID"), mGarvinexSession.SubscriberId));
          break;
        case SubscriberInjectionEnum.Bypass:
        default:
          Log.Warn("Potential Security Issue in RdbAdapterProvider.AppendSqlWhere! Subscriber/Security injection was explicitly bypassed for " + mEntityType.FullName);
          break;
      }

      pSqlExpr.Append(" where ");
      pSqlExpr.Append(String.Join(" and ", whereSqlList.ToArray()));

      // concurrency control
      string columnName = mRdbTable.TableMappingInfo.ConcurrencyColumnName;
      if (!String.IsNullOrEmpty(columnName)) {
        nextParameterId = 1;
        IColumnMapping mapping = (IColumnMapping)columnMappings[columnName];
        DataColumn column = mRdbTable.Columns[mapping.DataSetColumn];
        DbParameter orgParameter = CreateDbParameter(column, mapping.SourceColumn, DataRowVersion.Original, "concurrency_", ref nextParameterId);
        String columnSql = mAdoHelper.ProviderHelper.FormatIdentifier(mapping.SourceColumn);
        pSqlExpr.Append(" and " + columnSql + "=" + mAdoHelper.GetParameterPlaceholderName(orgParameter));
        pParameters.Add(orgParameter);
      }
    }

    /// <summary/>
    protected void InitializeCommand(IDbCommand pCommand, String pCommandText, IDataParameter[] pParameters, UpdateRowSource pUpdateRowSource) {
      pCommand.CommandText = pCommandText;
      foreach (IDataParameter parameter in pParameters) {
        pCommand.Parameters.Add(parameter);
      }
      pCommand.UpdatedRowSource = pUpdateRowSource;
    }

    #endregion Initialize DataAdapter Methods


    /// <summary>
    /// Creates a <see cref="System.Data.OleDb.OleDbParameter">OleDbParameter</see>, <see cref="System.Data.SqlClient.SqlParameter">SqlParameter</see>, or <see cref="System.Data.Odbc.OdbcParameter">OdbcParameter</see> parameter
    /// as required by <see cref="IAdapterProvider.CreateDbParameter"/>. 
    /// </summary>
    public DbParameter CreateDbParameter(DataColumn pColumn, String pSourceColumnName, DataRowVersion pVersion, String pColumnPrefix, ref int pNextParameterId) {
      String parameterName = (pColumnPrefix == null ? GetBindingName(ref pNextParameterId) : pColumnPrefix + GetBindingName(ref pNextParameterId));
      DbParameter eParam = mAdoHelper.CreateDbParameter(pColumn, pSourceColumnName, parameterName);
      DataRow schemaRow;
      if (mSchemaRowMap.TryGetValue(pSourceColumnName, out schemaRow)) {
        mAdoHelper.ProviderHelper.QualifyParameter(eParam, schemaRow);
      }
      eParam.SourceVersion = pVersion;
      return eParam;
    }

    private string GetBindingName(ref int pNextBindingId) {
      String bindingName = "p" + pNextBindingId.ToString();
      pNextBindingId++;
      return bindingName;
    }
  }
}
