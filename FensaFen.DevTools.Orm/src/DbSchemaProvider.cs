/*
 * Reads database schema for ORM entities through an AdoHelper. GetDataTable builds either a
 * zero-row table query or a stored-procedure command for a MetaEntity, loads only the schema into
 * a DataTable, and hands the adapter back to the caller. UpdateParameters later reads that adapter
 * to rebuild the entity's procedure parameters. UpdateEnumValues queries a table's rows to refresh
 * its enum list. All database work goes through the Connection property, which keeps one
 * connection tied to the thread that last read it; Dispose closes that connection if it is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using FensaFen.Rdb;
using FensaFen.Util;

// Orm schema provider
using System.Data.Common;
using System.Data.OleDb;

namespace FensaFen.DevTools.Orm {
  public abstract class DbSchemaProvider : SchemaProvider {

    private AdoHelper mAdoHelper;
    private AdoProviderHelper mProviderHelper;

    private DbConnection mConnection;
    private int mConnectionThreadId;

    protected DbSchemaProvider(AdoHelper pAdoHelper) {
      mAdoHelper = pAdoHelper;
      mProviderHelper = mAdoHelper.ProviderHelper;
    }

    public DbConnection Connection {
      get {
        // A connection is created on first use and again whenever a different thread reads the
        // property, so calls on one thread reuse the same object; only the newest connection is
        // held.
        if (mConnection == null || (mConnectionThreadId != Thread.CurrentThread.ManagedThreadId)) {
          mConnectionThreadId = Thread.CurrentThread.ManagedThreadId;
          mConnection = mAdoHelper.CreateDbConnection();
        }
        return mConnection;
      }
    }

    public AdoHelper AdoHelper {
      get { return mAdoHelper; }
    }

    public override bool CheckConnection() {
      return AdoHelper.CheckConnection();
    }

    public override DataTable GetDataTable(MetaEntity pMetaEntity, out IDataAdapter pAdapter) {
      DataTable result;

      using (new ConnectionHelper(Connection)) {
        if (pMetaEntity.SourceType == EntitySourceType.Table || pMetaEntity.SourceType == EntitySourceType.View) {
          // The 1=0 filter returns no rows, so FillSchema below gets column metadata without
          // reading table data.
          String selectCommand = "select * from " + FormatIdentifier(pMetaEntity.MetaTable.Owner, pMetaEntity.MetaTable.SqlTableName) + " where 1=0";
          pAdapter = mAdoHelper.CreateDbDataAdapter(Connection, selectCommand);
        } else if (pMetaEntity.SourceType == EntitySourceType.StoredProc) {
          IDbCommand procCommand = mAdoHelper.CreateDbCommand(Connection);
          procCommand.CommandText = FormatIdentifier(pMetaEntity.MetaProcedure.Owner, pMetaEntity.MetaProcedure.SqlProcedureName);
          procCommand.CommandType = CommandType.StoredProcedure;
          pAdapter = mAdoHelper.CreateDbDataAdapter();
          IDbDataAdapter dataAdapter = (IDbDataAdapter)pAdapter;
          try {
            // DeriveParameters fills procCommand.Parameters from the database; if it throws, the
            // error is traced and the fallback below only reads the procedure's result schema.
            mAdoHelper.DeriveParameters(procCommand);
          } catch (Exception ex) {
            // Old OLE provider doesn't handle RETURN_VALUE for SQL 2000
            TraceFns.WriteLine("DeriveParameters failed on " + procCommand.CommandText + " " + ex);
            GetProcedureParameters(pMetaEntity.MetaProcedure.Owner, pMetaEntity.MetaProcedure.SqlProcedureName);
          }
          dataAdapter.SelectCommand = procCommand;
        } else {
          throw new FensaFenException("MetaEntity.SourceType not specified.");
        }
        DataSet ds = new DataSet();
        // MissingSchemaAction.Add lets FillSchema create the table and its columns in the empty
        // DataSet, and SchemaType.Source keeps the names as the source returns them.
        pAdapter.MissingSchemaAction = MissingSchemaAction.Add;
        pAdapter.FillSchema(ds, SchemaType.Source);
        if (ds.Tables.Count == 0)
          throw new FensaFenException("Schema not found.");
        result = ds.Tables[0];
      }

      UpdateNonNullableColumns(pMetaEntity, result);

      // UpdatePrimaryKey runs only when the provider's schema set no primary key columns.
      if (result.PrimaryKey.Length == 0) {
        UpdatePrimaryKey(pMetaEntity, result);
      }

      return result;
    }

    /// <summary>
    /// Executes the procedure with CommandBehavior.SchemaOnly, so the provider returns column
    /// information instead of running it for data.
    /// </summary>
    private void GetProcedureParameters(String pSchemaName, String pProcedureName) {

      using (new ConnectionHelper(Connection)) {
        OleDbConnection cn = Connection as OleDbConnection;

        DbCommand metaCmd = mAdoHelper.CreateDbCommand(cn); 
        metaCmd.CommandText = FormatIdentifier(pSchemaName, pProcedureName);
        metaCmd.CommandType = CommandType.StoredProcedure;

        using (IDataReader reader = metaCmd.ExecuteReader(CommandBehavior.SchemaOnly)) {
          DataTable schemaTable = reader.GetSchemaTable();
        }
      }
    }

    /// <summary>
    /// Rebuilds MetaEnums from the table's rows, using the key value as Id and the description
    /// column as Description. Known ids reuse their MetaEnum, so Name and IsVisible survive; new
    /// ids are added visible, and ids no longer returned are dropped. For example, a new row (3,
    /// Red) gives Id 3, Description Red and, having no name yet, Name Red.
    /// </summary>
    public override void UpdateEnumValues(MetaEntity pMetaEntity, DataTable aTable) {

      List<MetaProperty> primaryKey = pMetaEntity.PrimaryKey;
      if (primaryKey.Count != 1) {
        throw new OrmUserException("Cannot generate enums on tables with no primary key or with multi-column primary keys.");
      }
      string primaryKeyColumnName = primaryKey[0].RdbColumnName;
      pMetaEntity.MetaTable.EnumIdProperty = primaryKey[0];

      String sql = String.Format("select {0},{1} from {2}",
        FormatIdentifier(primaryKeyColumnName), 
        FormatIdentifier(pMetaEntity.MetaTable.EnumDescriptionColumnName),
        FormatIdentifier(pMetaEntity.MetaTable.Owner, pMetaEntity.MetaTable.SqlTableName));

      // Applies the table's configured filter, so only matching rows become enum values and count
      // toward the 300 limit.
      sql = AdoHelper.AddWhereClause(sql, pMetaEntity.MetaTable.SqlWhereClause);

      IList rows = mAdoHelper.Select(sql);

      if (rows.Count > 300) {
        throw new OrmUserException("Cannot generate enums on tables with more than 300 records.");
      }

      MetaEnumList oldEnums = pMetaEntity.MetaEnums;
      MetaEnumList newEnums = new MetaEnumList();

      foreach (object[] values in rows) {
        String rawId = Convert.ToString(values[0]);
        MetaEnum metaEnum = oldEnums.GetById(rawId);
        if (metaEnum == null) {
          metaEnum = new MetaEnum();
          metaEnum.Id = rawId;
          metaEnum.IsVisible = true; // add newly discovered enums as visible
        }
        metaEnum.Description = Convert.ToString(values[1]);
        if (metaEnum.Name == null || metaEnum.Name.Length == 0) {
          metaEnum.Name = metaEnum.Description;
        }
        newEnums.Add(metaEnum);
      }

      pMetaEntity.MetaEnums = newEnums;
    }

    /// <summary>
    /// Matches parameters by position, not by name: the old entry at the same index is reused, and
    /// only its name, type, direction, nullability and size are overwritten. Old entries beyond the
    /// new count are dropped.
    /// </summary>
    public override void UpdateParameters(MetaEntity pMetaEntity, IDataAdapter pAdapter) {
      IDbDataAdapter oledbAdapter = (IDbDataAdapter)pAdapter;

      MetaParameterList oldParameters = pMetaEntity.MetaParameters;
      MetaParameterList newParameters = new MetaParameterList();
      int ix = 0;
      foreach (IDbDataParameter par in oledbAdapter.SelectCommand.Parameters) {
        MetaParameter metaParam;
        if (ix < oldParameters.Count) {
          metaParam = oldParameters[ix];
        } else {
          metaParam = new MetaParameter();
        }
        metaParam.Name = par.ParameterName;
        metaParam.DbType = par.DbType;
        metaParam.Direction = par.Direction;
        metaParam.IsNullable = par.IsNullable;
        metaParam.Size = par.Size;

        newParameters.Add(metaParam);
        ix++;
      }
      pMetaEntity.MetaParameters = newParameters;
    }

    /// <summary>
    /// Both overloads pass identifier quoting to the provider helper and are virtual so a derived
    /// provider can change it.
    /// </summary>
    protected virtual String FormatIdentifier(String pIdentifier1, String pIdentifier2) {
      return mProviderHelper.FormatIdentifier(pIdentifier1, pIdentifier2);
    }

    protected virtual String FormatIdentifier(String pIdentifier1) {
      return mProviderHelper.FormatIdentifier(pIdentifier1);
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Closes the connection only if it exists and is not already closed; any error from Close is
    /// caught, so this never throws, including when called from the finalizer.
    /// </summary>
    protected virtual void Dispose(bool pDisposing) {
      try {
        if (mConnection == null)
          return;
        if (mConnection.State == ConnectionState.Closed)
          return;
        mConnection.Close();
      } catch {
      }
    }

    ~DbSchemaProvider() {
      Dispose(false);
    }
  }
}
