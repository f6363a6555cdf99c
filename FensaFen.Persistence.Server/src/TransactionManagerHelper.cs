/*
 * Writes the changed tables of a DataSet to their data sources in the order SaveOptions gives,
 * sharing one connection and, optionally, one explicit transaction per data source. Save first
 * registers, for every non-empty table, a copied adapter bound to the pooled connection, together
 * with its provider. It then runs deletes from the end of the ordered list, then inserts and
 * updates from the start, with identity-keyed SQL Server tables taking a separate path.
 * Connections and transactions live in two maps, keyed by data source name and by connection, so
 * every table on one source joins the same transaction. Failures are not thrown to the caller.
 * They are stored in the DataSet's extended properties, and together with row errors they decide
 * between commit and rollback. Every opened connection is closed before Save returns.
 */
namespace FensaFen.Persistence.Server
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Data;
    using System.Data.Common;
    using System.Reflection;
    using System.Text;
    using FensaFen.Persistence.Rdb;
    using FensaFen.Rdb;
    using FensaFen.Util;
    using log4net;
    using Garvinex.Server.SessionManagement;
    using Garvinex.Server.SessionManagement.ThreadManagement;

    #endregion Using directives

    public partial class TransactionManagerHelper
    {
        #region Constructor and Private Fields

        /// <summary>
        /// Connections opened by GetConnection, one per RdbKey name, reused by every table on that
        /// data source and all closed in Save's finally block.
        /// </summary>
        private Dictionary<string, DbConnection> mConnectionMap = new Dictionary<string, DbConnection>();
        /// <summary>
        /// The explicit transaction begun on each pooled connection; filled only when
        /// mUseExplicitTrx is true, and walked by Commit and Rollback.
        /// </summary>
        private Dictionary<DbConnection, DbTransaction> mTransactionMap = new Dictionary<DbConnection, DbTransaction>();
        /// <summary>
        /// Per-table pair of copied adapter (index 0) and its provider (index 1), written by
        /// SetAdapterInfo in Save's first loop and read back by GetAdapterInfo in SaveTable and the
        /// identity path.
        /// </summary>
        private Dictionary<EntityTable, object[]> mAdapterMap = new Dictionary<EntityTable, object[]>();
        /// <summary>
        /// When true, adapters stop at the first failed row instead of marking it and continuing;
        /// it also gates commit and rollback in Save.
        /// </summary>
        private bool mIsTransactional;
        /// <summary>
        /// When true, each new connection begins a DbTransaction, and every adapter command and
        /// identity command is enlisted in it.
        /// </summary>
        private bool mUseExplicitTrx;
        /// <summary>
        /// Assigned at the start of Save; GetConnection reads its TransactionSettings, so no
        /// connection may be requested before Save sets it.
        /// </summary>
        private SaveOptions mSaveOptions;

        /// <summary>
        /// Optional hook that SaveTable runs on the table after a successful insert or update and
        /// before AcceptChanges; Save itself always passes null.
        /// </summary>
        private delegate void PostSaveHandler (EntityTable pTable);

        /// <summary>
        /// Constructor.
        /// </summary>
        public TransactionManagerHelper (PersistenceServer pServer, 
            DataSourceResolver pDataSourceResolver, bool pIsTransactional, 
            bool pUseExplicitTrx, Session pGarvinexSession)
        {
            mServer = pServer;
            mDataSourceResolver = pDataSourceResolver;
            mIsTransactional = pIsTransactional;
            mUseExplicitTrx = pUseExplicitTrx;
            mGarvinexSession = pGarvinexSession;
        }

        /// <summary>
        /// mServer supplies the AdapterProviderMap; mGarvinexSession is passed to provider lookup,
        /// SQL name formatting and save instrumentation.
        /// </summary>
        private PersistenceServer mServer;
        private Session mGarvinexSession;
        private DataSourceResolver mDataSourceResolver;

        #endregion Constructor and Private Fields

        #region Public methods

        /// <summary>
        /// Saves the changes held in the <see cref="DataSet"/>.
        /// </summary>
        /// 
        /// <param name="pDataSet">The changes to save.</param>
        /// <param name="pSaveOptions">The options for the save.</param>
        /// <returns>The saved <see cref="DataSet"/>.</returns>
        public DataSet Save (DataSet pDataSet, SaveOptions pSaveOptions)
        {
            // Stored before any connection is opened, because GetConnection reads the transaction
            // settings from it.
            mSaveOptions = pSaveOptions;

            // Example: names ["A","B"] over tables B, C and an empty A give [B, C] for inserts and
            // updates, and saveOrder [C, B] for deletes.
            List<DataTable> orderedTables = GetOrderedTablesList(pDataSet, pSaveOptions.GetOrderedTableNames());
            List<DataTable> saveOrder = new List<DataTable>(orderedTables);
            saveOrder.Reverse();

            // Clears the exception slot so that AnyErrors reflects only a failure from this call.
            pDataSet.ExtendedProperties[typeof(Exception)] = null;
            IDataAdapter adapter = null;
            try
            {
                AdapterProviderMap apMap = this.mServer.AdapterProviderMap;
                // Every adapter is registered before any table is saved. The foreach casts each
                // entry to EntityTable, so a non-empty table of another type throws, and the outer
                // catch records it.
                foreach (EntityTable table in orderedTables)
                {
                    // we don't want to bother with this while loading the template datatables
                    table.SuppressChangeEvents = true;

                    // The data source key selects the provider and, through CopyDataAdapter, the
                    // pooled connection and transaction shared by all tables on that source.
                    IDataSourceKey dataSourceKey = mDataSourceResolver.GetDataSourceKey(table.RowType);
                    IAdapterProvider provider = apMap.GetProvider(table.RowType, dataSourceKey, mGarvinexSession);

                    // data adapter takes on connection, transaction from the first command
                    // configured for the provided dataSource.
                    // so we need to create a new adapter instance
                    adapter = CopyDataAdapter(provider.DataAdapter, dataSourceKey);

                    // UpdateBatchSize is only valid for DbDataAdapters in ADO.NET 2.0
                    try
                    {
                        ((DbDataAdapter) adapter).UpdateBatchSize = pSaveOptions.UpdateBatchSize;
                    }
                    catch (Exception exc)
                    {
                        // If the adapter is not a DbDataAdapter, the cast above throws; the error
                        // is logged and the save continues with the adapter's own batch size.
                        Log.Error("Unable to set UpdateBatchSize for the current adapter", exc);
                    }

                    SetAdapterInfo(table, adapter, provider);

                    // have to reset dataset in the stateless instance
                    pDataSet.Merge(provider.TemplateDataTable);
                }

                // do deletes to templated tables
                foreach (EntityTable table in saveOrder)
                {
                    // Only the insert and update pass uses this flag; SaveTable never refetches
                    // while deleting.
                    bool excludeFromRefetch = pSaveOptions.ExcludeFromPostSaveRefetch.Contains(table.RowType);

                    // Deletes walk saveOrder, the reverse of orderedTables, so a table listed
                    // later loses its rows before one listed earlier; inserts and updates then go
                    // forward.
                    SaveTable(table, true, null, excludeFromRefetch);
                }

                // insert and update
                foreach (EntityTable table in orderedTables)
                {
                    bool excludeFromRefetch = pSaveOptions.ExcludeFromPostSaveRefetch.Contains(table.RowType);
                    RdbKey key = GetRdbKey(table.RowType);
                    // The identity path applies only when the key is an RdbKey whose product is
                    // one of the two SQL Server values; any other source or driver falls through
                    // to SaveTable.
                    bool sqlSupportsIdentity = key != null && (key.AdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.SQLServer_7_or_2000 || key.AdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.SQLServer_2005_or_2008);

                    //have identity columns
                    if (table.HasAutoIncrementPrimaryKey && key != null && sqlSupportsIdentity &&
                        table.GetChanges(DataRowState.Added) != null)
                    {
                        // UseSqlIdentityProc on the key chooses between the two identity
                        // strategies, for tables with an auto-increment key and at least one added
                        // row.
                        if (key.UseSqlIdentityProc)
                        {
                            //use SQL identity sproc
                            SaveTableWithSqlProc(key, table, excludeFromRefetch);
                        }
                        else
                        {
                            // useInsertWithIdentity
                            SaveTableWithSetIdentity(key, table, excludeFromRefetch);
                        }
                    }
                    else
                    {
                        // Added and modified rows go through the registered adapter and are
                        // refetched afterwards unless the table is excluded.
                        SaveTable(table, false, null, excludeFromRefetch);
                    }

                    if (excludeFromRefetch)
                    {
                        // Excluded tables are emptied, so the returned DataSet carries no rows for
                        // them.
                        table.Clear();
                    }
                }

                // it's really bad if commit fails
                if (mIsTransactional && mUseExplicitTrx && !AnyErrors(pDataSet))
                {
                    // Commit runs only for transactional saves with explicit transactions and only
                    // when there are neither row errors nor a recorded exception; a failed commit
                    // lands in the catch below and leads to rollback in finally.
                    Commit();
                }
            }
            catch (Exception exc)
            {
                // Exceptions are not rethrown; the caller finds them in the returned DataSet's
                // ExtendedProperties under the typeof(Exception) key.
                Log.Error(exc);

                if (FensaFenDbException.CanSerialize(exc))
                {
                    pDataSet.ExtendedProperties[typeof(Exception)] = exc;
                }
                else
                {
                    // When CanSerialize rejects the exception, a new FensaFenDbException with the
                    // same message and the original as inner exception is stored instead.
                    FensaFenDbException clonedExc = new FensaFenDbException(exc.Message, exc);
                    pDataSet.ExtendedProperties[typeof(Exception)] = clonedExc;
                }
            }
            finally
            {
                // AnyErrors is checked again here, so an exception recorded by the catch block,
                // including one from Commit, triggers rollback.
                if (mIsTransactional && mUseExplicitTrx && AnyErrors(pDataSet))
                {
                    try
                    {
                        // Rollback failures are swallowed so the recorded error stays as it is and
                        // the connections below still get closed.
                        Rollback();
                    }
                    catch
                    {
                    }
                }

                // close all open connections
                foreach (DbConnection connection in mConnectionMap.Values)
                {
                    // Every connection this helper opened is closed, whether the save committed,
                    // rolled back or failed.
                    connection.Close();
                }
            }
            return (pDataSet);
        }

        public bool AnyErrors (DataSet pDataSet)
        {
            // True when any row in any table carries an error, as MergeErrors and the identity
            // path produce, or when Save stored an exception.
            return ((pDataSet.HasErrors) || (pDataSet.ExtendedProperties[typeof(Exception)] != null));
        }

        /// <summary>
        /// Commits all explicit transactions.
        /// </summary>
        private void Commit ()
        {
            if (!mUseExplicitTrx)
            {
                return;
            }
            // Transactions commit in map order; if one commit throws, the rest stay uncommitted
            // and the exception propagates to Save.
            foreach (DbTransaction trx in mTransactionMap.Values)
            {
                trx.Commit();
            }
        }

        /// <summary>
        /// Rolls back all explicit transactions whose connection is open.
        /// </summary>
        private void Rollback ()
        {
            if (!mUseExplicitTrx)
            {
                return;
            }
            foreach (DbTransaction trx in mTransactionMap.Values)
            {
                // Transactions whose connection is missing or not open are skipped.
                if (trx.Connection != null && trx.Connection.State == System.Data.ConnectionState.Open)
                {
                    trx.Rollback();
                }
            }
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Returns the <see cref="RdbKey"/> for the given entity type, or null.
        /// </summary>
        private RdbKey GetRdbKey (Type pEntityType)
        {
            // Null when the resolved key is not an RdbKey, which callers read as a non-relational
            // source.
            return (mDataSourceResolver.GetDataSourceKey(pEntityType) as RdbKey);
        }

        private DbConnection GetConnection (Type pEntityType)
        {
            // Null comes back for non-relational entity types; SaveTableWithSqlProcPart2 uses the
            // result directly, so it needs types that resolve to an RdbKey.
            RdbKey rdbKey = GetRdbKey(pEntityType);
            if (rdbKey == null)
            {
                return (null);
            }

            return (GetConnection(rdbKey));
        }

        // but connections to each db should be open and in a transaction
        private DbConnection GetConnection (RdbKey pRdbKey)
        {
            DbConnection connection = null;
            // Connections are cached by key name, so two RdbKey instances with the same Name share
            // one connection and one transaction.
            if (mConnectionMap.TryGetValue(pRdbKey.Name, out connection))
            {
                return (connection);
            }

            connection = pRdbKey.AdoHelper.CreateDbConnection(true);

            // The created connection may already be open; it is opened only if it isn't.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            if (mUseExplicitTrx)
            {
                DbTransaction trx;
                // The provider's default isolation level is used when TransactionSettings is
                // Default or its level is Unspecified.
                if (mSaveOptions.TransactionSettings == TransactionSettings.Default ||
                    mSaveOptions.TransactionSettings.IsolationLevel == System.Transactions.IsolationLevel.Unspecified)
                {
                    trx = connection.BeginTransaction();
                }
                else
                {
                    System.Transactions.IsolationLevel transactionIsolationLevel = mSaveOptions.TransactionSettings.IsolationLevel;
                    // Converts by enum member name; for example, System.Transactions ReadCommitted
                    // gives the name "ReadCommitted", which parses to
                    // System.Data.IsolationLevel.ReadCommitted.
                    System.Data.IsolationLevel dataIsolationLevel = (System.Data.IsolationLevel) Enum.Parse(typeof(IsolationLevel), Enum.GetName(transactionIsolationLevel.GetType(), transactionIsolationLevel));
                    trx = connection.BeginTransaction(dataIsolationLevel);
                }
                // Keyed by connection so that GetTransaction can find it from the connection a
                // command uses.
                mTransactionMap[connection] = trx;
            }
            // The connection is cached only after it is opened and, when needed, given a
            // transaction, so a failure before this point leaves nothing in the map.
            mConnectionMap[pRdbKey.Name] = connection;

            return (connection);
        }

        private DbTransaction GetTransaction (DbConnection pConnection)
        {
            DbTransaction trx = null;
            if (mTransactionMap.TryGetValue(pConnection, out trx))
            {
                return (trx);
            }

            // Reached when explicit transactions are off or the connection did not come from
            // GetConnection(RdbKey).
            throw new Exception("Unable to locate a valid transaction");
        }

        // result might be null
        private IDataAdapter CopyDataAdapter (IDataAdapter pAdapter, IDataSourceKey pDsKey)
        {
            DbDataAdapter dbDataAdapter = pAdapter as DbDataAdapter;
            RdbKey rdbKey = pDsKey as RdbKey;

            // Adapters that are not a DbDataAdapter, and non-relational keys, are returned
            // unchanged, so the provider's own instance is used.
            if (dbDataAdapter == null || rdbKey == null)
            {
                return (pAdapter);
            }

            DbConnection connection;
            IDbDataAdapter newAdp;
            // For this product the pooled connection is set on the provider adapter's four
            // commands before copying; for other products the copy is made first and only its
            // commands are rebound. Both branches need all four commands to be non-null.
            if (rdbKey.AdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.SQLServer_2005_or_2008)
            {
                connection = GetConnection(rdbKey);
                dbDataAdapter.SelectCommand.Connection = connection;
                dbDataAdapter.UpdateCommand.Connection = connection;
                dbDataAdapter.InsertCommand.Connection = connection;
                dbDataAdapter.DeleteCommand.Connection = connection;
                newAdp = FensaFen.Rdb.AdoHelper.CreateDbDataAdapter(dbDataAdapter);
            }
            else
            {
                newAdp = FensaFen.Rdb.AdoHelper.CreateDbDataAdapter(dbDataAdapter);
                connection = GetConnection(rdbKey);
                newAdp.SelectCommand.Connection = connection;
                newAdp.UpdateCommand.Connection = connection;
                newAdp.InsertCommand.Connection = connection;
                newAdp.DeleteCommand.Connection = connection;
            }

            if (mUseExplicitTrx)
            {
                // All four commands join the connection's transaction, which ADO.NET requires for
                // commands run on a connection with a pending local transaction.
                IDbTransaction trx = GetTransaction(connection);
                newAdp.SelectCommand.Transaction = trx;
                newAdp.UpdateCommand.Transaction = trx;
                newAdp.InsertCommand.Transaction = trx;
                newAdp.DeleteCommand.Transaction = trx;

            }

            return (newAdp);
        }

        private List<DataTable> GetOrderedTablesList (DataSet pDataSet, IList<string> pOrderedTableNames)
        {
            List<DataTable> orderedTables = new List<DataTable>();
            // The first pass keeps the given name order and skips names missing from the DataSet
            // and tables with no rows.
            foreach (string tableName in pOrderedTableNames)
            {
                DataTable table = pDataSet.Tables[tableName];
                if (table != null && table.Rows.Count != 0)
                {
                    orderedTables.Add(table);
                }
            }

            // The second pass appends the remaining non-empty tables in DataSet order; Contains
            // keeps tables already placed by the first pass from being added again.
            foreach (DataTable table in pDataSet.Tables)
            {
                if (table.Rows.Count != 0 && !orderedTables.Contains(table))
                {
                    orderedTables.Add(table);
                }
            }

            return (orderedTables);
        }

        /// <summary>
        /// Saves one kind of change for pTable: only deleted rows when pDeleting is true, otherwise
        /// added and modified rows. The changes are written through the table's registered adapter
        /// inside a separate DataSet. Errors are then merged back into pTable's DataSet, and on
        /// success the matching rows of pTable are accepted.
        /// </summary>
        private void SaveTable (EntityTable pTable, bool pDeleting, PostSaveHandler pPostSaveHandler, 
            bool pExcludeFromRefetch)
        {
            DataTable workTable = null;
            DataTable sourceChanges;
            if (pDeleting)
            {
                // deletes get enumerated 
                sourceChanges = pTable.GetChanges(DataRowState.Deleted);
            }
            else
            {
                sourceChanges = pTable.GetChanges(DataRowState.Added | DataRowState.Modified);
                if (sourceChanges == null || sourceChanges.Rows.Count == 0)
                {
                    // No changes on the entire table
                    return;
                }

                // workTable keeps an unsaved copy of the changed rows. Update accepts the rows of
                // sourceChanges as they succeed, so Refetch takes its source rows from this copy.
                workTable = sourceChanges.GetChanges();
            }

            // Reached in the delete pass when the table has no deleted rows.
            if (sourceChanges == null || sourceChanges.Rows.Count == 0)
            {
                return;
            }

            // One instrumentation scope per table save, disposed on every exit, including the
            // early return after a tolerated concurrency failure.
            using (SaveInstrumentation Instrumentation = mGarvinexSession.GetSaveInstrumentation(pTable.TableName))
            {
                IDataAdapter adapter;
                IAdapterProvider provider;
                GetAdapterInfo(pTable, out adapter, out provider);

                // optimize for error free updates
                if (adapter is DataAdapter)
                {
                    ((DataAdapter)adapter).ContinueUpdateOnError = !mIsTransactional;
                }

                // Only a SqlDataAdapter gets statement capture.
                if (adapter is System.Data.SqlClient.SqlDataAdapter)
                {
                    SqlDataAdapter adp = (SqlDataAdapter)adapter;

                    // Table names match case-insensitively once the "Garvinex:Entities:" prefix is
                    // removed; for example, "Garvinex:Entities:Invoice" becomes "invoice" and is
                    // looked up in the lowercased setting list.
                    if (WebConfigSettings.LogParameterTables != null &&
                        WebConfigSettings.LogParameterTables.Contains(pTable.TableName.Replace("Garvinex:Entities:", "").ToLower()))
                    {
                        // add RowUpdating Event Handler
                        // SqlCommand Sample:
                        // DELETE FROM [SettlementPaymentToHms] WHERE ([Id]=@original_Id) Parameters:(@original_Id:1 ) 
                        adp.RowUpdating += delegate(object sender, SqlRowUpdatingEventArgs e)
                        {
                            // Builds text like "CommandText Parameters:(@Id:1 @Name:'x')" for each
                            // row the adapter is about to send.
                            StringBuilder paramText = new StringBuilder();

                            // Add CommandText and start Parameters
                            paramText.Append(e.Command.CommandText + " Parameters:(");

                            try
                            {
                                // Add each parameter
                                foreach (SqlParameter param in e.Command.Parameters)
                                {
                                    // parse parameter for values
                                    string paramValue = param.Value != null ? param.Value.ToString() : "NULL";

                                    // Values of these types are printed bare; every other type,
                                    // such as strings and dates, is wrapped in single quotes.
                                    bool IsNumericParameter =
                                        param.SqlDbType == SqlDbType.BigInt ||
                                        param.SqlDbType == SqlDbType.Decimal ||
                                        param.SqlDbType == SqlDbType.Float ||
                                        param.SqlDbType == SqlDbType.Int ||
                                        param.SqlDbType == SqlDbType.Money ||
                                        param.SqlDbType == SqlDbType.Real ||
                                        param.SqlDbType == SqlDbType.SmallInt ||
                                        param.SqlDbType == SqlDbType.TinyInt ||
                                        param.SqlDbType == SqlDbType.Binary ||
                                        param.SqlDbType == SqlDbType.Bit ||
                                        param.SqlDbType == SqlDbType.Image ||
                                        param.SqlDbType == SqlDbType.Udt ||
                                        param.SqlDbType == SqlDbType.Structured;
                                    
                                    if (paramValue.Length > 128)
                                    {
                                        // Long values are cut to 128 characters, so a
                                        // 200-character string logs its first 128 characters
                                        // followed by "...".
                                        paramValue = paramValue.Substring(0, 128) + "...";
                                    }

                                    string paramValueFormatted = IsNumericParameter == true ? paramValue : "'" + paramValue + "'";

                                    paramText.Append(param.ParameterName + ":" + paramValueFormatted + " ");

                                }

                                // set Instrumentation Statement Property
                                switch (e.Row.RowState)
                                {
                                    // Each event overwrites the statement for its row state, so
                                    // after Update the instrumentation holds the statement of the
                                    // last deleted, updated and inserted row.
                                    case DataRowState.Deleted:
                                        Instrumentation.DeleteStatement =
                                            paramText.ToString().Trim() + ")";
                                        break;
                                    case DataRowState.Modified:
                                        Instrumentation.UpdateStatement =
                                            paramText.ToString().Trim() + ")";
                                        break;
                                    case DataRowState.Added:
                                        Instrumentation.InsertStatement =
                                            paramText.ToString().Trim() + ")";
                                        break;
                                }
                            }
                            catch (Exception exc)
                            {
                                // set error message
                                //   could get overwritten by exception 
                                Instrumentation.ErrorMessage = exc.Message;

                                // If building the text fails, the bare command text is stored for
                                // that row state instead, and the error message is kept.
                                switch (e.Row.RowState)
                                {
                                    case DataRowState.Deleted:
                                        Instrumentation.DeleteStatement = e.Command.CommandText;
                                        break;
                                    case DataRowState.Modified:
                                        Instrumentation.UpdateStatement = e.Command.CommandText;
                                        break;
                                    case DataRowState.Added:
                                        Instrumentation.InsertStatement = e.Command.CommandText;
                                        break;
                                }
                            }
                        };
                    }
                    else
                    {
                        // Without parameter logging, only the three command texts are recorded,
                        // once per table save.
                        Instrumentation.DeleteStatement = adp.DeleteCommand.CommandText;
                        Instrumentation.UpdateStatement = adp.UpdateCommand.CommandText;
                        Instrumentation.InsertStatement = adp.InsertCommand.CommandText;
                    }
                }

                Instrumentation.IsTransaction = mIsTransactional;

                try
                {
                    //----------------------------------------------//
                    //********UPDATE THE DATABASE************//
                    //----------------------------------------------//

                    // Log some statistics from the DataTable
                    int deleted = 0;
                    int modified = 0;
                    int added = 0;
                    // The counts cover every row of pTable, not only this pass's changes, so the
                    // delete pass also reports added and modified rows.
                    foreach(DataRow row in new IterIsolate(pTable.Rows))
                    {
                        switch(row.RowState)
                        {
                            case System.Data.DataRowState.Deleted:
                                deleted++;
                                break;
                            case System.Data.DataRowState.Added:
                                added++;
                                break;
                            case System.Data.DataRowState.Modified:
                                modified++;
                                break;
                        }
                    }
                    Instrumentation.RowsDeleted = deleted;
                    Instrumentation.RowsInserted = added;
                    Instrumentation.RowsUpdated = modified;

                    // need the changes in their own dataset to prevent RowUpdating from puking
                    // when two tables with fk relationship and  tables change
                    DataSet resetdataSet = new DataSet();
                    // A table from GetChanges belongs to no DataSet, so it can be added here; a
                    // DataTable can belong to only one DataSet.
                    resetdataSet.Tables.Add(sourceChanges);
                    adapter.Update(resetdataSet);

                    // With ContinueUpdateOnError true, failed rows are marked rather than thrown;
                    // merging them sets HasErrors on pTable's DataSet, which AnyErrors checks
                    // later.
                    if (sourceChanges.HasErrors)
                    {
                        pTable.DataSet.Merge(sourceChanges.GetErrors());
                    }

                    // delete is special cased because we don't mind if
                    // the database tells us we didn't delete yet
                    if (pDeleting)
                    {
                        // Accepting a deleted row removes it from pTable; rows that still carry an
                        // error stay Deleted for the caller.
                        foreach (DataRow row in new IterIsolate(pTable.Rows))
                        {
                            // we only tolerate the fact that the db
                            // might not delete something under the 
                            // following circs: there is no DataRow.RowError and
                            // DataRow.RowState == DataRowState.Deleted
                            if (row.RowState == DataRowState.Deleted 
                                && string.IsNullOrEmpty(row.RowError))
                            {
                                // entity is really deleted from the database so now change the state
                                row.AcceptChanges();
                            }
                        }
                    }
                    else
                    {
                        // post save process
                        if (pPostSaveHandler != null)
                        {
                            pPostSaveHandler(pTable);
                        }

                        // Refetch then receives workTable, the pre-save copy, as its source and
                        // the accepted pTable as its destination.
                        pTable.AcceptChanges();

                        if (!pExcludeFromRefetch)
                        {
                            // fix up the incoming & returned DataTables
                            provider.Refetch(adapter, workTable, pTable);
                        }

                    }
                }
                catch (DBConcurrencyException exc)
                {
                    // The adapter raises this exception when a command affects no rows and
                    // ContinueUpdateOnError is false, which happens in transactional saves.
                    Log.Error("Error encountered processing " + pTable.TableName, exc);

                    Instrumentation.ErrorMessage = exc.Message;

                    // this exception might not be caused by this particular row.
                    // if so merge the errors, re-throw and let the transaction manager handle
                    if (exc.Row.RowState != DataRowState.Deleted)
                    {
                        // A failure on an inserted or updated row is always treated as a real
                        // conflict.
                        MergeErrors(sourceChanges, pTable);
                        throw;
                    }

                    // determine if this is a legit concurrency exception

                    DataTable postUpdateReadOnlyCell = exc.Row.Table.Clone();
                    // Two empty tables with the failing row's schema: the row is copied into one,
                    // and the provider refetches it into the other.
                    DataTable refetchSourceCell = postUpdateReadOnlyCell.Clone();
                    refetchSourceCell.ImportRow(exc.Row);

                    provider.Refetch(adapter, refetchSourceCell, postUpdateReadOnlyCell);
                    // No row coming back means the database no longer holds it, so the delete
                    // counts as done. For example, if the second of three rows was already
                    // removed, it is accepted and ContinueDeletes runs the rest.
                    if (postUpdateReadOnlyCell.Rows.Count == 0)
                    {
                        // this is delete of concurreny exception exception
                        // row wasn't found because it doesn't exist
                        // so just accept the changes and carry on with the remaining deletes
                        exc.Row.AcceptChanges();
                        ContinueDeletes(pTable, adapter, provider, sourceChanges);
                        return;
                    }
                    // it is a legitimate concurrency exception, merge and rethrow
                    MergeErrors(sourceChanges, pTable);
                    // A row that still exists is a real conflict: its errors are merged and the
                    // exception goes on to Save, which records it.
                    throw;
                }
                catch (System.Data.DataException exc)
                {
                    // Other data errors also get their row errors merged before being rethrown to
                    // Save.
                    Log.Error("Error encountered processing " + pTable.TableName, exc);

                    Instrumentation.ErrorMessage = exc.Message;

                    // merge errors and rethrow
                    MergeErrors(sourceChanges, pTable);
                    throw;
                }
                catch (System.Exception exc)
                {
                    // Any remaining exception is handled the same way, so Save's catch always sees
                    // it with the row errors already merged.
                    Log.Error("Error encountered processing " + pTable.TableName, exc);

                    Instrumentation.ErrorMessage = exc.Message;

                    // merge errors and rethrow
                    MergeErrors(sourceChanges, pTable);
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs the identity insert step: builds a command on the table's pooled connection,
        /// enlisted in its transaction, and hands SqlServerIdentityGeneratorProc the qualified
        /// table name, a temp table name derived from it, and the insert column list.
        /// </summary>
        private void SaveTableWithSqlProcPart2 (EntityTable table)
        {
            // The row type must resolve to an RdbKey; GetConnection returns null otherwise.
            DbConnection conn = GetConnection(table.RowType);
            DbCommand cmd = conn.CreateCommand();

            if (mUseExplicitTrx)
            {
                cmd.Transaction = GetTransaction(conn);
            }

            string fullTableName = new RdbQuerySqlFormatter(GetRdbKey(table.RowType).AdoHelper, mGarvinexSession).QualifyTableName(table);
            string tempTableName = SqlServerIdentityGeneratorProc.GetTempTableName(fullTableName);
            IDataAdapter adapter;
            IAdapterProvider provider;
            GetAdapterInfo(table, out adapter, out provider);

            string sqlCmd = ((DbDataAdapter) adapter).InsertCommand.CommandText;
            // Example: "INSERT INTO [T] ([A], [B]) VALUES (@A, @B)" yields "[A], [B]", the text
            // between the first "(" and the first ")".
            int openingParen = sqlCmd.IndexOf("(") + 1;
            int closingParen = sqlCmd.IndexOf(")");
            string insertColumns = sqlCmd.Substring(openingParen, closingParen - openingParen);

            SqlServerIdentityGeneratorProc.BuildInsertOperationCommand(cmd);
            try
            {
                SqlServerIdentityGeneratorProc.DoInsertOperation(cmd, fullTableName, tempTableName, insertColumns);
            }
            catch (System.Data.Common.DbException exc)
            {
                Log.Error(exc);
                // Every added row gets the database message as its RowError, so AnyErrors turns
                // true and Save rolls back; the wrapping exception is recorded by Save's catch.
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Added)
                    {
                        row.RowError = exc.Message;
                    }
                }
                throw new PersistenceIdentityInsertException("Identity insert failed.", exc);
            }
        }

        // deletes the rows still pending after a row no longer in the database was accepted
        private void ContinueDeletes (EntityTable pTable, IDataAdapter pAdapter, IAdapterProvider pProvider, DataTable pChanges)
        {
            try
            {
                // Reruns Update on the same separate DataSet; rows already saved or accepted are
                // no longer pending, so only the remaining deletes are sent.
                pAdapter.Update(pChanges.DataSet);
            }
            catch (DBConcurrencyException exc)
            {
                Log.Error("Error encountered processing " + pTable.TableName, exc);
                // Same test as in SaveTable. Each vanished row is accepted and adds one recursion
                // level, and the recursion ends because every level accepts one row.
                if (exc.Row.RowState == DataRowState.Deleted)
                {
                    DataTable postUpdateReadOnlyCell = exc.Row.Table.Clone();
                    DataTable refetchSourceCell = postUpdateReadOnlyCell.Clone();
                    refetchSourceCell.ImportRow(exc.Row);
                    pProvider.Refetch(pAdapter, refetchSourceCell, postUpdateReadOnlyCell);
                    if (postUpdateReadOnlyCell.Rows.Count == 0)
                    {
                        exc.Row.AcceptChanges();
                        ContinueDeletes(pTable, pAdapter, pProvider, pChanges);
                        return;
                    }
                }
                // A row that still exists, or a failure on a non-deleted row, is merged and
                // rethrown to SaveTable's caller.
                MergeErrors(pChanges, pTable);
                throw;
            }

            // Once the remaining deletes succeed, errors are merged and pTable's error-free
            // deleted rows are accepted, as in SaveTable's delete pass.
            MergeErrors(pChanges, pTable);
            foreach (DataRow row in new IterIsolate(pTable.Rows))
            {
                if (row.RowState == DataRowState.Deleted
                    && string.IsNullOrEmpty(row.RowError))
                {
                    row.AcceptChanges();
                }
            }
        }

        // reset
        private void SetAdapterInfo (EntityTable pTable, IDataAdapter pAdapter, IAdapterProvider pAdapterProvider)
        {
            // Replaces any earlier entry for the same table instance.
            mAdapterMap[pTable] = new object[] {pAdapter, pAdapterProvider};
        }

        // adapter might be null
        private void GetAdapterInfo (EntityTable pTable, out IDataAdapter pAdapter, out IAdapterProvider pAdapterProvider)
        {
            // Throws KeyNotFoundException for a table that Save's first loop did not register.
            object[] ary = mAdapterMap[pTable];
            pAdapter = (IDataAdapter)ary[0];
            pAdapterProvider = (IAdapterProvider)ary[1];
        }

        private void MergeErrors (DataTable pSourceTable, DataTable pDestTable)
        {
            // Only rows with errors are merged, which marks the destination DataSet as having
            // errors.
            if (pSourceTable.HasErrors)
            {
                pDestTable.DataSet.Merge(pSourceTable.GetErrors());
            }
        }

        #endregion Private methods

        private static ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    }
}
