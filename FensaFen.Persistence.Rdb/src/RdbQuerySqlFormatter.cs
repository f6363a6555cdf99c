/*
 * Turns entity queries into SQL SELECT statements with bound parameters and runs them against a
 * relational database to fill DataSets. An EntityQuery goes through BuildCanonicalQuery, which
 * builds a where expression from the query's postfix expression list, adds subscriber filters
 * taken from the session, and resolves the table, columns and order by. BuildSqlSelect then
 * renders that canonical form with product-specific Top N syntax. Binding names come from a
 * counter passed by ref, so nested subqueries and injected clauses get distinct parameter names.
 * Fetch lazily opens one connection, and optionally one explicit transaction, which later fetches
 * share until Commit, Rollback or Dispose releases them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Transactions;
using log4net;

using GarvinexSession = Garvinex.Server.SessionManagement.Session;
using FensaFen.Rdb;
using FensaFen.Util;
using Garvinex.Server.SessionManagement;

namespace FensaFen.Persistence.Rdb {
  /// <summary>
  /// The primary class responsible for converting EntityQuery objects into 
  /// Sql text statements and fetching their results.  
  /// </summary>
  public class RdbQuerySqlFormatter : IDisposable {

    // Primary methods

    public virtual ParameterizedSql BuildSqlSelect(EntityQuery pEntityQuery) {
      // Builds the canonical form with binding ids starting at zero, then renders it with the
      // canonical overload below.
      CanonicalSqlQuery canonQuery = BuildCanonicalQuery(pEntityQuery);
      return BuildSqlSelect(canonQuery);
    }

    /// <summary>
    /// Used when the where clause is already SQL with its own parameters; this path never assigns
    /// Top, so no row limit is set here.
    /// </summary>
    public virtual ParameterizedSql BuildSqlSelect(Type pEntityType, ParameterizedSql pWhereClause, IEnumerable<EntityOrderBy> pOrderByClauses) {
      CanonicalSqlQuery canonQuery = BuildCanonicalQuery(pEntityType, pWhereClause, pOrderByClauses);
      return BuildSqlSelect(canonQuery);
    }

    /// <summary>
    /// Renders a canonical query as one SELECT statement. The where clause parameters pass through
    /// unchanged; only the text varies by database product. Example: Top 10 with an order by gives
    /// "select TOP 10 cols from tbl where ... ORDER BY ..." on SQL Server, and "... ORDER BY ...
    /// LIMIT 10" on PostgreSQL.
    /// </summary>
    public virtual ParameterizedSql BuildSqlSelect(CanonicalSqlQuery pQuery) {
      string disitnctClause = (pQuery.Distinct) ? " DISTINCT " : string.Empty;
      // AddWhereClause is used here from an empty base, and again in the Oracle branch to append a
      // further condition to an existing clause.
      string whereClause = AdoHelper.AddWhereClause(String.Empty, pQuery.WhereClause.Sql);
      string orderByClause = String.Empty;
      if (!string.IsNullOrEmpty(pQuery.OrderByClause))
        orderByClause = " ORDER BY " + pQuery.OrderByClause;

      // The product comes from the helper's current driver, so the same canonical query can render
      // differently per data source.
      DatabaseProduct product = AdoHelper.DatabaseDriver.DatabaseProduct;
      string rawSql;
      // A Top of zero means no row limit, and the SQL text is the same for every product.
      if (pQuery.Top == 0) {
        rawSql = @"select " + disitnctClause + pQuery.ColumnNames + " from " + pQuery.TableName + whereClause + orderByClause;
      } else {
        switch (product) {
          case DatabaseProduct.SqlServer:
            string topClause = String.Format(" TOP {0} ", pQuery.Top);
            rawSql = @"select " + disitnctClause + topClause + pQuery.ColumnNames + " from " + pQuery.TableName + whereClause + orderByClause;
            break;
          // Oracle assigns ROWNUM before ORDER BY is applied, so a ROWNUM filter beside an order
          // by would limit unsorted rows. Without an order by, the ROWNUM condition simply joins
          // the where clause.
          case DatabaseProduct.Oracle:
            string rowNumClause = String.Format(" ROWNUM <= {0} ", pQuery.Top);
            if (String.IsNullOrEmpty(orderByClause)) {
              whereClause = AdoHelper.AddWhereClause(whereClause, rowNumClause);
              rawSql = @"select " + disitnctClause + pQuery.ColumnNames + " from " + pQuery.TableName + whereClause;
            } else {
              // select * from (select distinct FirstName, LastName from Person order by FirstName) where ROWNUM <= 10; -- equals select distinct top 10 FirstName, LastName from Person order by FirstName
              string subsel = @"select " + disitnctClause + pQuery.ColumnNames + " from " + pQuery.TableName + whereClause + orderByClause;
              // The sorted select becomes an inline view, and ROWNUM is filtered on its already
              // ordered rows; the outer select repeats the column list.
              rawSql = @"select " + pQuery.ColumnNames + " from (" + subsel + ") where " + rowNumClause;
            }
            break;
          case DatabaseProduct.DB2:
            // DB2 puts the row limit after the order by, at the end of the statement.
            string fetchFirstClause = String.Format(" FETCH FIRST {0} ROWS ONLY", pQuery.Top);
            rawSql = @"select " + disitnctClause + pQuery.ColumnNames + " from " + pQuery.TableName + whereClause + orderByClause + fetchFirstClause;
            break;
          case DatabaseProduct.PostgreSql:
            rawSql = @"select " + disitnctClause + pQuery.ColumnNames + " from " + pQuery.TableName + whereClause + orderByClause + String.Format(" LIMIT {0}", pQuery.Top);
            break;
          case DatabaseProduct.SQLServerCE:
            // SQL Server Compact fails outright instead of returning an unlimited result.
            throw new FensaFenException("SQL Server Compact Edition doesn't support Top N query semantics or PagedRdbQuery");
          default:
            // Any other product runs without a limit, so more than Top rows may come back; an
            // error is logged with the SQL, but no exception is thrown.
            rawSql = @"select " + disitnctClause + pQuery.ColumnNames + " from " + pQuery.TableName + whereClause + orderByClause;
            string message = String.Format("Top N query semantics are not yet supported for '{0}' - Query converted to: {1}", product.ToString(), rawSql);
            Log.Error(message);
          break;
        } //switch
      } //if top
      // Only the where clause carries parameters; the order by and Top values are written into the
      // text.
      return new ParameterizedSql(rawSql, new ICollection<IDbDataParameter>[] { pQuery.WhereClause.Parameters });
    }

    /// <summary>
    /// Starts binding ids at zero. Use the ref overload when this query's parameters must follow
    /// ones already created, as for subqueries.
    /// </summary>
    public CanonicalSqlQuery BuildCanonicalQuery(EntityQuery pEntityQuery) {
      int nextBindingId = 0;
      return BuildCanonicalQuery(pEntityQuery, ref nextBindingId);
    }

    /// <summary>
    /// The where expression is built first, and it advances pNextBindingId. Top is copied
    /// afterwards because the type-based overload does not know it.
    /// </summary>
    public CanonicalSqlQuery BuildCanonicalQuery(EntityQuery pEntityQuery, ref int pNextBindingId) {
      ParameterizedSql whereClause = BuildWhereExpression(pEntityQuery, ref pNextBindingId);

      CanonicalSqlQuery canonQuery = BuildCanonicalQuery(pEntityQuery.EntityType, whereClause, pEntityQuery.GetOrderByClauses());
      canonQuery.Top = pEntityQuery.Top;
      return canonQuery;
    }

    /// <summary>
    /// Resolves the prototype table for the type and the data source extension, and takes its
    /// source column list and qualified name. A prototype implementing IRdbEntity may force
    /// DISTINCT and supply a fixed where fragment, which is combined ahead of the caller's clause.
    /// </summary>
    public CanonicalSqlQuery BuildCanonicalQuery(Type pEntityType, ParameterizedSql pWhereClause, IEnumerable<EntityOrderBy> pOrderByClauses) {

      EntityTable table = EntityTypeInfo.GetPrototypeTable(pEntityType, mDataSourceExtension);
      // The source mapping is refreshed for this helper's RdbKey before the mapping info is read,
      // so the column and table names match this data source.
      table.UpdateSourceMapping(AdoHelper.RdbKey);
      RdbTableMappingInfo tableInfo = RdbTableMappingInfo.GetFromTable(table);

      CanonicalSqlQuery query = new CanonicalSqlQuery();
      query.ColumnNames = tableInfo.SourceColumnNames;
      query.TableName = QualifyTableName(table);

      IRdbEntity rdbEntity = table.PrototypeEntity as IRdbEntity;
      if (rdbEntity != null) {
        query.Distinct = rdbEntity.ForceSqlDistinct;
        if (String.IsNullOrEmpty(rdbEntity.SqlWhereClause)) {
          query.WhereClause = pWhereClause;
        } else {
          // The entity's fixed fragment is plain text with no parameters, so only the caller
          // clause's parameters are carried into the combined clause.
          string nonParameterizedClause = AdoHelper.AddWhereClause(AdoHelper.AddWhereClause(String.Empty, rdbEntity.SqlWhereClause), pWhereClause.Sql);
          query.WhereClause = new ParameterizedSql(nonParameterizedClause, new ICollection<IDbDataParameter>[] { pWhereClause.Parameters });
        }
      } else {
        query.Distinct = false;
        query.WhereClause = pWhereClause;
      }

      // Order by columns are qualified against the same prototype table.
      query.OrderByClause = BuildOrderByClause(table, pOrderByClauses);
      return query;
    }

    /// <summary>
    /// Turns a relation link plus the related entity's canonical query into a condition on the
    /// outer entity. One link column gives "col in (select ...)"; several columns give an exists
    /// subquery with a join condition.
    /// </summary>
    public ParameterizedSql GetSubqueryWhereExpression(EntityRelationLink pEntityRelationLink, CanonicalSqlQuery pOuterQuery) {

      if (pEntityRelationLink.ToColumns.Length == 1) {
        return BuildUniColumnWhereExpression(pEntityRelationLink, pOuterQuery);
      } else {
        return BuildMultiColumnWhereExpression(pEntityRelationLink, pOuterQuery);
      }
    }

    // Transaction handling

    public void Commit() {
      // The transaction is committed only when one was opened explicitly. The connection is
      // disposed either way, so the next fetch opens a new connection and, if configured, a new
      // transaction.
      if (mUseExplicitTrx && mTransaction != null) {
        mTransaction.Commit();
        mTransaction.Dispose();
        mTransaction = null;
      }
      if (mConnection != null) {
        mConnection.Dispose();
        mConnection = null;
      }
    }

    /// <summary>
    /// Mirrors Commit. Rolling back discards work done under the explicit transaction, and the
    /// connection is released the same way.
    /// </summary>
    public void Rollback() {
      if (mUseExplicitTrx && mTransaction != null) {
        mTransaction.Rollback();
        mTransaction.Dispose();
        mTransaction = null;
      }
      if (mConnection != null) {
        mConnection.Dispose();
        mConnection = null;
      }
    }

    /// <summary>
    /// Returns the shared connection, creating it on first use. The explicit transaction is begun
    /// only here, when the connection is created, so every fetch until Commit or Rollback runs
    /// inside that one transaction.
    /// </summary>
    private DbConnection GetConnection() {
      if (mConnection != null) return mConnection;

      mConnection = AdoHelper.CreateDbConnection(true);
      // Open is called only when the new connection is not already open.
      if (mConnection.State != ConnectionState.Open) {
        mConnection.Open();
      }
      if (mUseExplicitTrx) {
       mTransaction = mConnection.BeginTransaction(mIsolationLevel);
      }
      return mConnection;
    }

    // Provides caller with ability to fill any DataSet.   Will also add a Table if needed.
    public void Fetch(Type pEntityType, DataSet pDataSet, ParameterizedSql pParamSql) {
      // A timeout of zero leaves the command's own default, because DbCommandBuilder sets
      // CommandTimeout only when it is nonzero.
      Fetch(pEntityType, pDataSet, new DbCommandBuilder(pParamSql, 0));
    }

    public void Fetch(Type pEntityType, DataSet pDataSet, ParameterizedSql pParamSql, int pCommandTimeout) {
      Fetch(pEntityType, pDataSet, new DbCommandBuilder(pParamSql, pCommandTimeout));
    }

    /// <summary>
    /// Fills the entity type's table in the DataSet using the command from pDbCommandBuilder. Rows
    /// are counted across all tables before the fill and again in finally, so the instrumentation
    /// gets the number of rows added even when the fill fails. Any exception sets mHasError, which
    /// makes Dispose roll back, and is then rethrown.
    /// </summary>
    public void Fetch(Type pEntityType, DataSet pDataSet, IDbSelectCommandBuilder pDbCommandBuilder) {
      using (FetchInstrumentation instrument = mGarvinexSession.GetFetchInstrumentation(pEntityType)) {
        string tableName = "";
        int numRowsBefore = 0;
        try {
          //Get row count before Fetch.
          if (pDataSet != null && pDataSet.Tables != null)
          {
            // Rows are summed over every table, because the count taken in finally covers the
            // whole DataSet.
            for (int i = 0; i < pDataSet.Tables.Count; i++)
            {
              numRowsBefore = numRowsBefore + pDataSet.Tables[i].Rows.Count;
            }
          }

          tableName = EntityTable.GetTableName(pEntityType);
          // The table is looked up by the entity's table name, so repeated fetches of one type
          // accumulate rows in the same DataTable.
          EntityTable table = (EntityTable) pDataSet.Tables[tableName];
          if (table == null) {
            // A clone of the prototype is added, so the prototype table itself never receives
            // rows. It copies the DataSet's case sensitivity for consistent string comparisons.
            table = (EntityTable) EntityTypeInfo.GetPrototypeTable(pEntityType, mDataSourceExtension).Clone();
            table.CaseSensitive = pDataSet.CaseSensitive;
            pDataSet.Tables.Add(table);
          }
          table.SuppressChangeEvents = true;
          DbConnection conn = GetConnection();
          using (DbDataAdapter da = AdoHelper.CreateDbDataAdapter()) {
            using (DbCommand selectCommand = AdoHelper.CreateDbCommand(conn)) {
              pDbCommandBuilder.UpdateDbCommand(selectCommand, AdoHelper);
              // A command on a connection with an open local transaction has to carry that
              // transaction; the instrumentation also records that the fetch was transactional.
              if (mTransaction != null) {
                selectCommand.Transaction = mTransaction;
                instrument.IsTransaction = true;
              }
              da.SelectCommand = selectCommand;
              // Result columns that have no matching DataTable column are dropped instead of being
              // added to the schema.
              da.MissingSchemaAction = MissingSchemaAction.Ignore;
              instrument.SqlStatement = pDbCommandBuilder.SQL;
              // The refreshed mapping lets Fill map source table and column names onto the entity
              // table's names. A clone is added, so the table's own mapping object is not placed
              // in the adapter's collection.
              table.UpdateSourceMapping(AdoHelper.RdbKey);
              object clone = ((ICloneable)table.TableMapping).Clone();
              da.TableMappings.Add(clone);

              da.Fill(pDataSet);
            }
          }
          // The flag is set once, after the first successful fill of this table.
          if (!table.IsSchemaInitialized) {
            table.IsSchemaInitialized = true;
          }

          return;
        } catch (Exception e) {
          // For constraint failures, the table name is added to the logged and instrumented
          // message to identify which entity table rejected the rows.
          if (e.Message.Contains("Failed to enable constraints")) {
            Log.Error("TableName: " + tableName + ", ErrorMsg: " + e.Message , e);
            instrument.ErrorMessage = "TableName: " + tableName + ", ErrorMsg: " + e.Message;
            mHasError = true;
          } else {
            Log.Error(e);
             instrument.ErrorMessage = e.Message;
             mHasError = true;
          }

            Log.Error(e);
          instrument.ErrorMessage = e.Message;
          mHasError = true;
          // A bare throw rethrows the original exception with its stack trace.
          throw;
        }
        finally
        {
          //Get row diff.
          int numRows = 0;
          if (pDataSet != null && pDataSet.Tables != null)
          {
            for (int i = 0; i < pDataSet.Tables.Count; i++)
            {
              numRows = numRows + pDataSet.Tables[i].Rows.Count;
            }
          }
          // The row difference is recorded whether the fill succeeded or threw.
          instrument.Rows = numRows - numRowsBefore;
        }
      } // using
    }

    /// <summary>
    /// With no settings, mUseExplicitTrx keeps its default false, so no ADO.NET transaction is ever
    /// begun.
    /// </summary>
    public RdbQuerySqlFormatter(AdoHelper pAdoHelper, GarvinexSession pGarvinexSession) : this(pAdoHelper, null, pGarvinexSession) {
    }

    /// <summary>
    /// Explicit transactions are used only when settings are given, UseDTC is off and the isolation
    /// level is not Unspecified.
    /// </summary>
    public RdbQuerySqlFormatter(AdoHelper pAdoHelper, TransactionSettings pSettings, GarvinexSession pGarvinexSession) {
      mGarvinexSession = pGarvinexSession;

      mAdoHelper = pAdoHelper;
      // The extension is resolved once from RdbKey and then used for every prototype table and
      // type-info lookup.
      mDataSourceExtension = DataSourceResolver.GetDataSourceExtension(mAdoHelper.RdbKey);

      if (pSettings != null) {
        // If UseDTC is not set take the isolation level to mean that we want to create an explicit ADO.NET transaction.
        mUseExplicitTrx = !pSettings.UseDTC && pSettings.IsolationLevel != System.Transactions.IsolationLevel.Unspecified;
      }
      if (mUseExplicitTrx) {
        // The two IsolationLevel enums share member names but not numeric values, so the level is
        // converted by name instead of by a cast.
        mIsolationLevel = (System.Data.IsolationLevel) Enum.Parse(typeof(System.Data.IsolationLevel), Enum.GetName(pSettings.IsolationLevel.GetType(), pSettings.IsolationLevel));
      }
    }

    public AdoHelper AdoHelper {
      get { return mAdoHelper; }
    }
    private AdoProviderHelper ProviderHelper {
      get { return mAdoHelper.ProviderHelper; }
    }

    /// <summary>
    /// Binding ids start at zero, which suits a single standalone clause.
    /// </summary>
    public ParameterizedSql FormatQueryClause(string pColumnName, Type pColumnDataType, EntityQueryOp pOperator, object pValue) {
      int nextBindingId = 0;
      return FormatQueryClause(pColumnName, pColumnDataType, pOperator, pValue, ref nextBindingId);
    }
    //  Most of the time the value will be scalar, and this will be optimized for the scalar case 
    //  ( i.e. the case where you're not using IN, BETWEEN).
    //  For a positional provider, pNextBindingId is the position of the first paramter for this query.
    public ParameterizedSql FormatQueryClause(string pColumnName, Type pColumnDataType, EntityQueryOp pOperator, object pValue, ref int pNextBindingId) {

      // DataTable.Select cannot execute any logic against byte arrays.
      if (pColumnDataType == typeof(byte[])) {
        throw new NotSupportedException(ByteArrayNotSupportedExceptionMsg);
      }

      // The DbType derived from the column type is used for every parameter created in the
      // branches below.
      DbType dbType = AdoHelper.GetDbType(pColumnDataType);

      // Case 1: object is a column - so return "column1 <op> column2"
      if (pValue is EntityColumn) {
        // A column compared with another column needs no parameter. The right side is qualified
        // through its own entity type, and pColumnName is expected to be qualified already by the
        // caller.
        return new ParameterizedSql(pColumnName + pOperator.Value + QualifyColumnName(pValue as EntityColumn));
        
      // Case 2: string compare with wildcard
      } else if (pOperator == EntityQueryOp.StartsWith) {
        // The value goes through the provider's EscapeLike, then gets the provider's percent sign
        // appended, e.g. "ab" becomes "ab%" in a provider that uses "%". The operator's Value
        // supplies the SQL operator text.
        string wildcardMatch = EscapeLike(pValue as String);
        wildcardMatch += ProviderHelper.LikePercent;
        return FormatScalarBinding(pColumnName, dbType, pOperator, wildcardMatch, ref pNextBindingId);

      } else if (pOperator == EntityQueryOp.EndsWith) {
        // EndsWith puts the percent sign in front, e.g. "ab" becomes "%ab".
        string wildcardMatch = EscapeLike(pValue as String);
        wildcardMatch = ProviderHelper.LikePercent + wildcardMatch;
        return FormatScalarBinding(pColumnName, dbType, pOperator, wildcardMatch, ref pNextBindingId);

      } else if (pOperator == EntityQueryOp.Contains) {
        // Contains wraps both ends, e.g. "ab" becomes "%ab%".
        string wildcardMatch = EscapeLike(pValue as String);
        wildcardMatch = ProviderHelper.LikePercent + wildcardMatch + ProviderHelper.LikePercent;
        return FormatScalarBinding(pColumnName, dbType, pOperator, wildcardMatch, ref pNextBindingId);

      } else if (pOperator == EntityQueryOp.Like) {
        // wildcards are already embedded into the string - no need to do anything.
        string likePattern = pValue as String;
        // The pattern is bound without escaping, so any wildcards the caller placed in it stay
        // active.
        return FormatScalarBinding(pColumnName, dbType, pOperator, likePattern, ref pNextBindingId);

      } else if (pOperator == EntityQueryOp.Between) {
        // pValue must be a collection; only its two smallest values after sorting are used.
        return FormatBetweenBinding(pColumnName, dbType, (ICollection)pValue, ref pNextBindingId);

      } else if (pOperator == EntityQueryOp.In) {
        // pValue must be a collection; each element gets its own parameter.
        return FormatInBinding(pColumnName, dbType, (ICollection)pValue, ref pNextBindingId);

      } else if (pOperator == EntityQueryOp.IsNull) {
        // Null tests bind no parameter, ignore pValue and leave the binding counter unchanged.
        return new ParameterizedSql(pColumnName + " is null ");

      } else if (pOperator == EntityQueryOp.IsNotNull) {
        return new ParameterizedSql(pColumnName + " is not null ");

        //Case 3 - all other operators - scalar binding.
      } else {
        // All remaining operators bind pValue as one parameter with the operator text between
        // column and placeholder.
        return FormatScalarBinding(pColumnName, dbType, pOperator, pValue, ref pNextBindingId);
      }
    }

    /// <summary>
    /// Looks up the prototype table for the type, then formats its owner and table name through the
    /// provider.
    /// </summary>
    public string QualifyTableName(Type pEntityType) {
      EntityTable table = (EntityTable)EntityTypeInfo.GetPrototypeTable(pEntityType, mDataSourceExtension);
      return QualifyTableName(table);
    }

    public string QualifyTableName(EntityTypeInfo pEntityTypeInfo) {
      return QualifyTableName(pEntityTypeInfo.PrototypeEntityTable);
    }

    /// <summary>
    /// Owner and table name come from the table's mapping info, and the provider applies its own
    /// identifier formatting.
    /// </summary>
    public string QualifyTableName(EntityTable pEntityTable) {
      RdbTableMappingInfo tableInfo = RdbTableMappingInfo.GetFromTable(pEntityTable);
      return AdoHelper.ProviderHelper.FormatIdentifier(tableInfo.SourceOwnerName, tableInfo.SourceTableName);
    }

    /// <summary>
    /// The column is qualified against the entity type that owns it, not the type being queried.
    /// </summary>
    public string QualifyColumnName(EntityColumn pEntityColumn) {
      return QualifyColumnName(pEntityColumn.EntityType, pEntityColumn.ColumnName);
    }

    /// <summary>
    /// Used for join clauses that refer to a derived table through an alias.
    /// </summary>
    private string QualifyColumnName(EntityColumn pEntityColumn, string pTableAlias) {
      return QualifyColumnName(pEntityColumn.EntityType, pEntityColumn.ColumnName, pTableAlias);
    }

    public string QualifyColumnName(Type pEntityType, string pColumnName) {
      EntityTable table = (EntityTable)EntityTypeInfo.GetPrototypeTable(pEntityType, mDataSourceExtension);
      return QualifyColumnName(table, pColumnName);
    }

    public string QualifyColumnName(EntityTypeInfo pEntityTypeInfo, string pColumnName) {
      return QualifyColumnName(pEntityTypeInfo.PrototypeEntityTable, pColumnName);
    }

    private string QualifyColumnName(Type pEntityType, string pColumnName, string pTableAlias) {
      EntityTable table = (EntityTable)EntityTypeInfo.GetPrototypeTable(pEntityType, mDataSourceExtension);
      return QualifyColumnName(table, pColumnName, pTableAlias);
    }

    public string QualifyColumnName(EntityTable pEntityTable, string pColumnName) {
      return QualifyColumnName(pEntityTable, pColumnName, null);
    }

    /// <summary>
    /// Refreshes the mapping for this RdbKey, then translates the DataSet column name into the
    /// source column. With no alias the result is owner, table and column; with an alias it is
    /// alias and column, e.g. temptbl plus the source column.
    /// </summary>
    private string QualifyColumnName(EntityTable pEntityTable, string pColumnName, string pTableAlias) {
      pEntityTable.UpdateSourceMapping(mAdoHelper.RdbKey);

      RdbTableMappingInfo tableInfo = RdbTableMappingInfo.GetFromTable(pEntityTable);
      string sourceColumn = tableInfo.TableMapping.ColumnMappings.GetByDataSetColumn(pColumnName).SourceColumn;
      if (String.IsNullOrEmpty(pTableAlias)) {
        return mAdoHelper.ProviderHelper.FormatIdentifier(tableInfo.SourceOwnerName, tableInfo.SourceTableName, sourceColumn);
      } else{
        return mAdoHelper.ProviderHelper.FormatIdentifier(pTableAlias, sourceColumn);
      }
    }

    /// <summary>
    /// Evaluates the query's expression list in postfix order: clauses and subqueries push SQL, And
    /// and Or pop two and push the combination, and Not pops one. Example: A, B, Or, C, And pushes
    /// A and B, makes "(B or A)", pushes C, then makes "(C and (B or A))"; the operand pushed last
    /// comes first. Subscriber filters are then pushed, and whatever remains on the stack is joined
    /// with And.
    /// </summary>
    private ParameterizedSql BuildWhereExpression(EntityQuery pEntityQuery, ref int pNextBindingId) {

      Stack<ParameterizedSql> clauseStack = new Stack<ParameterizedSql>();

      // A schema query gets an always-false clause, so only the column schema returns; no
      // subscriber filter is added on this path.
      if (pEntityQuery.IsSchemaQuery) {
        // add false clause
        return new ParameterizedSql(" (1 = 0) ");
      }

      EntityTypeInfo etInfo = EntityTypeInfo.GetByType(pEntityQuery.EntityType, mDataSourceExtension);
      bool specifiedSubscriberCo = false;
      bool specifiedSubscriberId = false;
      // The UserID flag is set by any clause on that column but is not read later in this method.
      bool specifiedUserId = false;
      // a caller's clause makes the injection redundant only as an EQ on the session's own value with no OR/NOT in the query
      bool onlyAnded = !pEntityQuery.QueryExpressions.Any(e => EntityBooleanOp.Or.Equals(e) || EntityBooleanOp.Not.Equals(e));

      // iterate through query expressions, creating a ParameterizedSql object for each, adding to stack
      // popping operators off stack when they are encountered, and using them to combine
      // the objects on top of the stack.
      foreach (IEntityQueryExpression queryExpr in pEntityQuery.QueryExpressions) {
        // Example for the flags: with an Or anywhere in the query, even SubscriberCompanyID =
        // session value does not count as specified, and the session filter is still added.
        if (queryExpr is EntityQueryClause) {
          EntityQueryClause clause = (EntityQueryClause)queryExpr;
          string colName = clause.ColumnName;
          bool sessionEq = onlyAnded && clause.Operator == EntityQueryOp.EQ;
          // Guid.Equals on a boxed value is true only for a Guid with the same value, so a caller
          // value of another type, such as a string, still leads to injection.
          specifiedSubscriberCo = specifiedSubscriberCo || (colName == "SubscriberCompanyID" && sessionEq && mGarvinexSession.SubscriberCompanyId.Equals(clause.ColumnValue));
          specifiedSubscriberId = specifiedSubscriberId || (colName == "SubscriberID" && sessionEq && mGarvinexSession.SubscriberId.Equals(clause.ColumnValue));
          specifiedUserId = specifiedUserId || colName == "UserID";
          // Each clause advances the shared counter, so its parameters never reuse a name taken by
          // an earlier clause.
          ParameterizedSql simpleExpr = GetSimpleExpression(etInfo, clause, ref pNextBindingId);
          clauseStack.Push(simpleExpr);
        } else if (queryExpr is EntitySubquery) {
            ParameterizedSql subquerySimpleExpr = GetSubqueryExpression((EntitySubquery) queryExpr, ref pNextBindingId);
            clauseStack.Push(subquerySimpleExpr);
        } else if (EntityBooleanOp.And.Equals(queryExpr) || EntityBooleanOp.Or.Equals(queryExpr)) {
            if (clauseStack.Count >= 2) {
                EntityBooleanOp entityBooleanOp = (EntityBooleanOp)queryExpr;
                ParameterizedSql clause1 = clauseStack.Pop();
                ParameterizedSql clause2 = clauseStack.Pop();
                ParameterizedSql newClause = ProcessBinaryOperator(entityBooleanOp, clause1, clause2);
                clauseStack.Push(newClause);
            }
      } else if (EntityBooleanOp.Not.Equals(queryExpr)) {
          // Not with an empty stack is skipped the same way.
          if (clauseStack.Count >= 1) {
            EntityBooleanOp entityBooleanOp = (EntityBooleanOp) queryExpr;
            ParameterizedSql clause = clauseStack.Pop();
            ParameterizedSql newClause = ProcessUnaryOperator(entityBooleanOp, clause);
            clauseStack.Push(newClause);
          }
      } else {
          // Any other expression type stops the build.
          throw new FensaFenException("Invalid query clause");
      } //else
      } // foreach
      // The injection mode comes from the entity type. Each mode adds a filter only when the
      // caller did not already pin the same value, and an empty session Guid for the needed id
      // throws before any SQL is built.
      switch (FensaFen.Persistence.SubscriberInjection.GetEntitySubscriberInjection(pEntityQuery.EntityType)) {
        // Adds SubscriberCompanyID = session company id as one more operand, which is joined by
        // And at the end.
        case FensaFen.Persistence.SubscriberInjectionEnum.Id_Filtered_By_SubscriberCompanyId:
          if (!specifiedSubscriberCo) {
            if (mGarvinexSession.SubscriberCompanyId == Guid.Empty) {
              string message = "Garvinex session contains Guid.Empty for SubscriberCompanyId while injecting Subscriber into " + pEntityQuery.EntityType.FullName;
              Log.Error(message);
              throw new InvalidCastException(message);
            }

            EntityQueryClause qClause = new EntityQueryClause("SubscriberCompanyID",
                                                      EntityQueryOp.EQ, mGarvinexSession.SubscriberCompanyId);
            // The injected clause uses the same binding counter, so its parameter follows the
            // caller's ones.
            ParameterizedSql simpleExpr = FormatQueryClause(QualifyColumnName(etInfo, qClause.ColumnName), qClause.ColumnDataType, qClause.Operator, qClause.TransformedColumnValue, ref pNextBindingId);
            clauseStack.Push(simpleExpr);
          }
          break;
        // Rows may match either the session company or the empty Guid, which the code treats as
        // the global or system owner. Both comparisons are combined into one Or clause before
        // being pushed.
        case FensaFen.Persistence.SubscriberInjectionEnum.Id_Filtered_By_SubscriberCompanyId_With_Global_Exception:
          if (!specifiedSubscriberCo) {
            if (mGarvinexSession.SubscriberCompanyId == Guid.Empty) {
              string message = "Garvinex session contains Guid.Empty for SubscriberCompanyId while injecting Subscriber into " + pEntityQuery.EntityType.FullName;
              Log.Error(message);
              throw new InvalidCastException(message);
            }

            EntityQueryClause subscriberCoClause = new EntityQueryClause(
              "SubscriberCompanyID",
              EntityQueryOp.EQ, mGarvinexSession.SubscriberCompanyId);
            ParameterizedSql simpleExprSubscriberCo = FormatQueryClause(QualifyColumnName(etInfo, subscriberCoClause.ColumnName),
              subscriberCoClause.ColumnDataType, subscriberCoClause.Operator, subscriberCoClause.TransformedColumnValue, ref pNextBindingId);

            EntityQueryClause globalOrSystemSubscriberCoClause = new EntityQueryClause("SubscriberCompanyID",
                EntityQueryOp.EQ, System.Guid.Empty);
            ParameterizedSql simpleExprGlobalOrSystemSubscriberCo = FormatQueryClause(QualifyColumnName(etInfo, globalOrSystemSubscriberCoClause.ColumnName),
              globalOrSystemSubscriberCoClause.ColumnDataType, globalOrSystemSubscriberCoClause.Operator, globalOrSystemSubscriberCoClause.TransformedColumnValue, ref pNextBindingId);

            // The Or is built before pushing, so the final And loop treats the pair as a single
            // operand.
            ParameterizedSql orParameterizedSql = ProcessBinaryOperator(EntityBooleanOp.Or, simpleExprSubscriberCo, simpleExprGlobalOrSystemSubscriberCo);
            clauseStack.Push(orParameterizedSql);
          }
          break;
        // Same as the company filter but on SubscriberID with the session's subscriber id.
        case FensaFen.Persistence.SubscriberInjectionEnum.Id_Filtered_By_SubscriberId:
          if (!specifiedSubscriberId) {
            if (mGarvinexSession.SubscriberId == Guid.Empty) {
              string message = "Garvinex session contains Guid.Empty for SubscriberID while injecting Subscriber into " + pEntityQuery.EntityType.FullName;
              Log.Error(message);
              throw new InvalidCastException(message);
            }

            EntityQueryClause qClause = new EntityQueryClause("SubscriberID",
                                                      EntityQueryOp.EQ, mGarvinexSession.SubscriberId);
            ParameterizedSql simpleExpr = FormatQueryClause(QualifyColumnName(etInfo, qClause.ColumnName), qClause.ColumnDataType, qClause.Operator, qClause.TransformedColumnValue, ref pNextBindingId);
            clauseStack.Push(simpleExpr);
          }
          break;
        // Any other mode adds no filter and only logs a warning naming the entity type.
        default :
          Log.Warn("Potential Security Issue in RdbQuerySqlFormater.BuildWhereExpression! Subscriber/Security injection was explicitly bypassed for " + pEntityQuery.EntityType.FullName);
          break;
      }

      // Leftover operands are joined with And from the top of the stack down; e.g. X then Y pushed
      // gives "(Y and X)", so an injected filter comes first. An empty stack gives
      // ParameterizedSql.Empty.
      if (clauseStack.Count > 0) {
        ParameterizedSql clause = clauseStack.Pop();
        while (clauseStack.Count > 0) {
            ParameterizedSql clause2 = clauseStack.Pop();
            clause = ProcessBinaryOperator(EntityBooleanOp.And, clause, clause2);
        }
        return clause;
      } else {
        return ParameterizedSql.Empty;
      }
    }

    /// <summary>
    /// Produces "col1 ASC, col2 DESC" with qualified columns; a null or empty sequence gives an
    /// empty string, and BuildSqlSelect then adds no ORDER BY.
    /// </summary>
    private string BuildOrderByClause(EntityTable pTable, IEnumerable<EntityOrderBy> pOrderByClauses) {
      if (pOrderByClauses == null) return String.Empty;
      StringBuilder exprBuf = new StringBuilder(128);
      foreach(EntityOrderBy ob in pOrderByClauses) {
          // A comma is written before every entry except the first.
          if (exprBuf.Length > 0) {
              exprBuf.Append(", ");
          }
          exprBuf.Append(QualifyColumnName(pTable, ob.ColumnName));
          exprBuf.Append(" ");
          exprBuf.Append(ob.SortDirection == ListSortDirection.Ascending ? "ASC" : "DESC");
      }
      return exprBuf.ToString();
    }

    /// <summary>
    /// Caller clauses bind the underlying column type and transformed value, while injected filters
    /// use ColumnDataType.
    /// </summary>
    private ParameterizedSql GetSimpleExpression(EntityTypeInfo pEntityTypeInfo, EntityQueryClause pClause, ref int pNextBindingId) {
      return FormatQueryClause(QualifyColumnName(pEntityTypeInfo, pClause.ColumnName), pClause.UnderlyingColumnDataType, pClause.Operator, pClause.TransformedColumnValue, ref pNextBindingId);
    }

    /// <summary>
    /// The subquery's own clauses continue the same binding counter before it is turned into an in
    /// or exists condition.
    /// </summary>
    private ParameterizedSql GetSubqueryExpression(EntitySubquery pEntitySubquery, ref int pNextBindingId) {
      CanonicalSqlQuery canonicalSubquery = BuildCanonicalQuery(pEntitySubquery, ref pNextBindingId);

      return GetSubqueryWhereExpression(pEntitySubquery.EntityRelationLink, canonicalSubquery);
    }

    /// <summary>
    /// The combined text is parenthesized so nesting keeps the intended precedence; clause1's text
    /// and parameters come first.
    /// </summary>
    private ParameterizedSql ProcessBinaryOperator(EntityBooleanOp pOperator, ParameterizedSql pClause1, ParameterizedSql pClause2) {
        return new ParameterizedSql("(" + pClause1.Sql + pOperator.Value + pClause2.Sql + ")", new ICollection<IDbDataParameter>[] { pClause1.Parameters, pClause2.Parameters });
    }

    /// <summary>
    /// The operator text is placed before the operand inside parentheses, and the operand's
    /// parameters are kept.
    /// </summary>
    private ParameterizedSql ProcessUnaryOperator(EntityBooleanOp pOperator, ParameterizedSql pClause1) {
      return new ParameterizedSql("(" + pOperator.Value + pClause1.Sql + ")", new ICollection<IDbDataParameter>[] { pClause1.Parameters });
    }

    /// <summary>
    /// Produces "outerCol in (select innerCol from ... where ...)" from the related entity's
    /// canonical query. With Top 0 the order by is dropped and only the linked column is selected.
    /// </summary>
    private ParameterizedSql BuildUniColumnWhereExpression(EntityRelationLink pEntityRelationLink, CanonicalSqlQuery pOuterQuery) {

      string outerColName = QualifyColumnName(pEntityRelationLink.FromColumns[0]);
      string innerColName = QualifyColumnName(pEntityRelationLink.ToColumns[0]);

      CanonicalSqlQuery innerQuery = new CanonicalSqlQuery(pOuterQuery);
      // With a Top value the order by stays, because it decides which rows the limit keeps. The
      // column is cut to its part after the last dot, e.g. "dbo.Person.Id" gives "Id"; a name
      // without a dot is kept whole because LastIndexOf returns -1.
      if (innerQuery.Top == 0) {
        innerQuery.OrderByClause = String.Empty;
        innerQuery.ColumnNames = innerColName;
      } else {
        // if top is not 0 then the ColumnNames will be something like "person.firstname, person.lastname
        // so we need to remove all but the last name.
        innerQuery.ColumnNames = innerColName.Substring(1 + innerColName.LastIndexOf("."));
      }

      // The inner select may use product-specific limit syntax, and its parameters are carried
      // into the outer condition.
      ParameterizedSql innerSql = BuildSqlSelect(innerQuery);

      return new ParameterizedSql(outerColName + " in (" + innerSql.Sql + ")", new ICollection<IDbDataParameter>[] { innerSql.Parameters });
    }

    /// <summary>
    /// Produces "exists (select 1 from ... where ...)" with a join on every link column pair. With
    /// a Top value, the limited select is rendered first as a derived table named temptbl, and the
    /// join refers to that alias.
    /// </summary>
    private ParameterizedSql BuildMultiColumnWhereExpression(EntityRelationLink pEntityRelationLink, CanonicalSqlQuery pOuterQuery) {

      string innerTableName = QualifyTableName(pEntityRelationLink.ToType);
      CanonicalSqlQuery innerQuery = new CanonicalSqlQuery(pOuterQuery);

      ParameterizedSql innerQuerySql;

      // With no limit, the related table is queried directly and the join condition is appended to
      // its where clause.
      if (innerQuery.Top == 0) {
        innerQuery.ColumnNames = "1";
        innerQuery.OrderByClause = String.Empty;
        string joinClause = BuildJoinClause(pEntityRelationLink, null);

        // With an empty where clause, the join becomes the whole clause; the join text itself
        // carries no parameters.
        if (String.IsNullOrEmpty(innerQuery.WhereClause.Sql)) {
          innerQuery.WhereClause = new ParameterizedSql(joinClause);
        } else {
          // The existing where parameters are kept when the join is appended with and.
          string newClause = innerQuery.WhereClause.Sql + " and " + joinClause;
          innerQuery.WhereClause = new ParameterizedSql(newClause, new ICollection<IDbDataParameter>[] { innerQuery.WhereClause.Parameters });
        }
      } else {
        // cannot use pOuterQuery since we are modifying both the columns and the whereClause
        CanonicalSqlQuery pTempQuery = innerQuery;
        // The limited select, with its order by and where clause, is rendered first so it can
        // serve as a derived table.
        ParameterizedSql pTempQuerySql = BuildSqlSelect(innerQuery);

        innerQuery = new CanonicalSqlQuery();
        innerQuery.ColumnNames = "1";
        // The derived table's alias is quoted, and the join clause refers to its columns by that
        // alias.
        innerQuery.TableName = "(" + pTempQuerySql.Sql + ") \"temptbl\"";
        string joinClause = BuildJoinClause(pEntityRelationLink, "temptbl");

        // The temporary query's where parameters are carried here because its SQL now sits inside
        // the table name.
        innerQuery.WhereClause = new ParameterizedSql(joinClause, new ICollection<IDbDataParameter>[] { pTempQuery.WhereClause.Parameters });
      }

      innerQuerySql = BuildSqlSelect(innerQuery);

      // The exists subquery hands its parameters up to the caller's clause.
      return new ParameterizedSql(" exists (" + innerQuerySql.Sql + ")", new ICollection<IDbDataParameter>[] { innerQuerySql.Parameters });
    }

    /// <summary>
    /// Pairs FromColumns[i] with ToColumns[i], e.g. two pairs give "(A.x = B.x and A.y = B.y)". The
    /// loop count follows FromColumns.
    /// </summary>
    private string BuildJoinClause(EntityRelationLink pEntityRelationLink, string pToTableAlias) {
      StringBuilder buffer = new StringBuilder(512);
      buffer.Append("(");

      for (int i = 0; i < pEntityRelationLink.FromColumns.Length; i++) {
        // The buffer starts with "(", so a length above one means a pair has already been written.
        if (buffer.Length > 1) buffer.Append(" and ");
        string fromColName = QualifyColumnName(pEntityRelationLink.FromColumns[i]);
        // With a null alias the target column is fully qualified; with an alias it is prefixed by
        // that alias.
        string toColName = QualifyColumnName(pEntityRelationLink.ToColumns[i], pToTableAlias);

        buffer.AppendFormat("{0} = {1}", fromColName, toColName);
      }
      buffer.Append(")");
      return buffer.ToString();
    }

    private ParameterizedSql FormatScalarBinding(string pColumnName, DbType pDbType, EntityQueryOp pOperator, object pValue, ref int pNextBindingId) {

      DbParameter param = AdoHelper.CreateDbParameter(GetBindingName(ref pNextBindingId), pDbType);
      param.Value = pValue;
      // The placeholder in the SQL text comes from the helper and may differ from the binding
      // name, depending on the provider.
      string paramPlaceholder = AdoHelper.GetParameterPlaceholderName(param);
      return new ParameterizedSql(pColumnName + pOperator.Value + paramPlaceholder, param);
    }

    private ParameterizedSql FormatBetweenBinding(string pColumnName, DbType pDbType, ICollection pValues, ref int pNextBindingId) {

      // Ensure values are in ascending order.
      ArrayList sortedValues = new ArrayList(pValues);
      // Sorting a copy leaves the caller's collection untouched and puts the lower bound first.
      sortedValues.Sort();

      List<IDbDataParameter> parameters = new List<IDbDataParameter>();
      parameters.Add(AdoHelper.CreateDbParameter(GetBindingName(ref pNextBindingId), pDbType));
      parameters.Add(AdoHelper.CreateDbParameter(GetBindingName(ref pNextBindingId), pDbType));
      parameters[0].Value = sortedValues[0];
      parameters[1].Value = sortedValues[1];

      string paramPlaceholder0 = AdoHelper.GetParameterPlaceholderName(parameters[0]);
      string paramPlaceholder1 = AdoHelper.GetParameterPlaceholderName(parameters[1]);
      return new ParameterizedSql(pColumnName + " between " + paramPlaceholder0 + " and " + paramPlaceholder1, new ICollection<IDbDataParameter>[] { parameters });
    }

    private ParameterizedSql FormatInBinding(string pColumnName, DbType pDbType, ICollection pValues, ref int pNextBindingId) {

      // An empty list yields the shared always-false clause, binds nothing and leaves the counter
      // unchanged.
      if (pValues.Count == 0) return FalseClause;

      List<IDbDataParameter> pParameters = new List<IDbDataParameter>();
      string[] paramPlaceholders = new string[pValues.Count];

      int i = 0;
      foreach (object val in pValues) {
        DbParameter param = AdoHelper.CreateDbParameter(GetBindingName(ref pNextBindingId), pDbType);
        param.Value = val;
        paramPlaceholders[i++] = AdoHelper.GetParameterPlaceholderName(param);
        pParameters.Add(param);
      }
      // Placeholders are comma-joined in the same order as the parameters.
      string bindingList = String.Join(",", paramPlaceholders);

      return new ParameterizedSql(pColumnName + " in (" + bindingList + ")", new ICollection<IDbDataParameter>[] { pParameters });
    }

    private string GetBindingName(ref int pNextBindingId) {
      string result = string.Format("@v{0}", pNextBindingId);
      pNextBindingId = pNextBindingId + 1;
      return result;
    }

    private string EscapeLike(String pValue) {
      return ProviderHelper.EscapeLike(pValue);
    }
    /// <summary>
    /// One logger is shared by all instances and named after this class.
    /// </summary>
    private static ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Applies a ParameterizedSql to a command: sets the text, sets the timeout only when it is
    /// nonzero, and copies the parameters through the helper. SQL gives the text that Fetch records
    /// in the instrumentation.
    /// </summary>
    internal class DbCommandBuilder : IDbSelectCommandBuilder {
      private ParameterizedSql mParamSql;
      private int mCommandTimeout;
      
      public DbCommandBuilder(ParameterizedSql pParamSql, int pCommandTimeout) {
        mParamSql = pParamSql;
        mCommandTimeout = pCommandTimeout;
      }
      public void UpdateDbCommand(DbCommand pCommand, AdoHelper pAdoHelper) {
        pCommand.CommandText = mParamSql.Sql;
        // Zero keeps the command's default timeout.
        if (mCommandTimeout != 0) {
          pCommand.CommandTimeout = mCommandTimeout;
        }
        pAdoHelper.CopyParameters(mParamSql.Parameters, pCommand.Parameters);
      }
      public string SQL {
        get {
          return mParamSql.ToString();
        }
      }
    }
    /// <summary>
    /// Supplies connections, commands, parameters, the RdbKey and the provider helper used
    /// throughout.
    /// </summary>
    private FensaFen.Rdb.AdoHelper mAdoHelper;
    private string mDataSourceExtension;
    /// <summary>
    /// Set only in the constructor; when true, GetConnection begins a transaction and Commit or
    /// Rollback finishes it.
    /// </summary>
    private bool mUseExplicitTrx;
    /// <summary>
    /// Opened lazily by GetConnection, shared by all fetches, and disposed and cleared by Commit
    /// and Rollback.
    /// </summary>
    private System.Data.Common.DbConnection mConnection;
    /// <summary>
    /// Non-null only while an explicit transaction is open; Fetch attaches it to each command.
    /// </summary>
    private System.Data.Common.DbTransaction mTransaction;
    /// <summary>
    /// Isolation level for the explicit transaction, assigned only when mUseExplicitTrx is true.
    /// </summary>
    private System.Data.IsolationLevel mIsolationLevel;

    /// <summary>
    /// A single shared instance with no parameters, returned for empty In lists.
    /// </summary>
    private static FensaFen.Rdb.ParameterizedSql FalseClause = new ParameterizedSql("(1 = 0)");
    private const string ByteArrayNotSupportedExceptionMsg = "DataTable.Select() does not support byte array comparisons. EntityQuery cannot perform operations on byte arrays.  Use PassthruRdbQuery as an alternative.";
    /// <summary>
    /// Provides the subscriber ids used for injected filters and creates the fetch instrumentation.
    /// </summary>
    private GarvinexSession mGarvinexSession;
    /// <summary>
    /// Set by any failed fetch and never cleared here, so one failure makes Dispose roll back.
    /// </summary>
    private bool mHasError;

    #region IDisposable Members
    /// <summary>
    /// Rolls back if any fetch failed and commits otherwise; both paths also dispose the shared
    /// connection.
    /// </summary>
    public void Dispose() {
      if (mHasError) {
        this.Rollback();
      } else {
        this.Commit();
      }
    }

    #endregion
  }
}
