using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Runtime.Remoting.Lifetime;
using System.Text;
using FensaFen.Rdb;
using FensaFen.Util;

namespace FensaFen.Persistence.Rdb {
  /// <summary>
  /// Helper class that generates SQL Server IDENTITY column values for use in Temp Id's.
  /// </summary>
  public static class SqlServerIdentityGeneratorProc {
    private enum OpType {
      AllocateIdBlock,
      Insert,
      TableDef
    }

    /// <summary>
    /// Builds a Temp table name from its normal TableName by inserting a # between the schema identifier and the table name.
    /// </summary>
    /// <param name="pTableName"> Name of normal table.</param>
    /// <returns> Temp table name.</returns>
    public static string GetTempTableName(string pTableName) {
      // If last '[' exists, insert '#' right after the index can be -1 which means first.
      // if no '[' exists, insert '#' right before the table name.
      // e.g [dbo].[table1] to [dbo].[#table1], table1 to #table1, 'db.dbo.table' to 'db.dbo.#table
      var split = pTableName.Split('.');
      // With no dot the split has one element, so index 0 is the table name itself.
      int index = Math.Max(0, split.Length - 1);       // assume last is table name
      string tableName = split[index];
      char[] toks = { '\"','[', '#' };
      // When no quote, bracket or hash is found pos is -1, so the insert lands at 0: "table1"
      // becomes "#table1", "[table1]" becomes "[#table1]".
      var pos = tableName.IndexOfAny(toks);
      split[index] = tableName.Insert(pos+1, "#");
      return string.Join(".",split); 
    }

    /// <summary>
    /// Creates a temp table based on a standard table definition query.
    /// </summary>
    /// <param name="pTableName">Name of target table.</param>
    /// <param name="pCommand">Command to execute.</param>
    public static void CreateTempTable(string pTableName, DbCommand pCommand) {
      BuildTableDefOperationCommand(pCommand);
      // The enum value is cast to int but the parameter is declared Int16, so OpType values must
      // stay within Int16 range.
      pCommand.Parameters["@Operation"].Value = (int)OpType.TableDef;
      pCommand.Parameters["@TableName"].Value = pTableName;
      StringBuilder lTableDef = new StringBuilder();
      lTableDef.AppendFormat("create table {0} (", GetTempTableName(pTableName));
      using (IDataReader lReader = pCommand.ExecuteReader()) {
        while (lReader.Read()) {
          // Each row is expected as name, type, max length, precision, scale; GetDataLengthInfo
          // reads those positions.
          object[] lValues = new object[lReader.FieldCount];
          lReader.GetValues(lValues);
          lTableDef.AppendFormat("[{0}] {1}{2} null, ", (string)lValues[0], (string)lValues[1], GetDataLengthInfo(lValues));
        }
      }
      // Strip off trailing punctuation and clean up
      lTableDef.Remove(lTableDef.Length - 2, 2);
      // The trailing ", " left by the last column is removed just above; with zero rows it would
      // instead remove "e (" from the header.
      lTableDef.Append(")");
      pCommand.CommandText = lTableDef.ToString();
      pCommand.CommandType = CommandType.Text;
      // The procedure parameters are cleared so the plain create statement runs without them.
      pCommand.Parameters.Clear();
      pCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a command to return a table definition. When executed, this command returns a datareader with one
    /// row for each column in the target table. The following attributes are returned for eacb column:
    /// column name, type of data, max length of data, precision if it is a numeric column, scale if it is scalable numeric column,
    /// and, finally is it nullable column
    /// </summary>
    /// <param name="pCommand">Command to prepare.</param>
    /// <returns> Instance set up to generate a table definition.</returns>
    public static DbCommand BuildTableDefOperationCommand(DbCommand pCommand) {
      pCommand.CommandType = CommandType.StoredProcedure;
      pCommand.CommandText = PROCNAME;
      pCommand.Parameters.Clear();
      DbParameter lParam;

      // Return Value
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@RETURN_VALUE";
      lParam.DbType = DbType.Int32;
      lParam.Direction = ParameterDirection.ReturnValue;
      pCommand.Parameters.Add(lParam);

      // Operation
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@Operation";
      lParam.DbType = DbType.Int16;
      lParam.Direction = ParameterDirection.Input;
      pCommand.Parameters.Add(lParam);

      // TableName
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@TableName";
      lParam.DbType = DbType.String;
      lParam.Direction = ParameterDirection.Input;
      lParam.Size = 250;
      pCommand.Parameters.Add(lParam);
      return pCommand;
    }

    // Static strings used in generating table creation  sql
    private static readonly string PROCNAME = "[usp_FensaFen_SqlIdentityGenerator]";
    /// <summary>
    /// Only these types take a size or precision suffix; every other type is emitted bare.
    /// </summary>
    private static ArrayList msDataTypes = new ArrayList(new string[] { "numeric", "decimal", "float", "char", "varchar",
                                                                       "nchar", "nvarchar", "binary", "varbinary" });

    // Possibly build a (size), (precision,scale) based on pValues.
    private static string GetDataLengthInfo(object[] pValues) {
      string lDataType = ((string)pValues[1]).ToLower();
      if (!msDataTypes.Contains(lDataType)) return string.Empty;
      int CharMaxLength = (int)pValues[2];
      // Precision and scale are cast to string, so the procedure must return them as text; scale
      // may be DBNull.
      string Precision = (string)pValues[3];
      string Scale = (Convert.IsDBNull(pValues[4])) ? string.Empty : (string)pValues[4];

      switch (lDataType) {
        case "char":
        case "varchar":
          // A max length of -1 is written as "max".
          return "(" + ((CharMaxLength == -1) ? "max" : CharMaxLength.ToString()) + ")";

        case "nchar":
        case "nvarchar":
          // The reported length is in bytes and each n-character takes two, so 200 bytes becomes
          // nvarchar(100).
          return "(" + ((CharMaxLength == -1) ? "max" : (CharMaxLength / 2).ToString()) + ")";

        case "decimal":
        case "numeric":
          return "(" + Precision + "," + Scale + ")";

        case "float":
          return "(" + Precision + ")";

        case "binary":
        case "varbinary":
          return "(" + ((CharMaxLength == -1) ? "max" : CharMaxLength.ToString()) + ")";
      }
      return string.Empty;
    }

    /// <summary>
    /// Builds a command to allocate IDs. When executed, this command reserves a specified number of IDs for a column.
    /// </summary>
    /// <param name="pCommand">Command to prepare.</param>
    /// <returns> Instance set up to allocate ID's</returns>
    public static DbCommand BuildAllocateOperationCommand(DbCommand pCommand) {
      pCommand.CommandType = CommandType.StoredProcedure;
      pCommand.CommandText = PROCNAME;
      pCommand.Parameters.Clear();
      DbParameter lParam;

      // Return Value
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@RETURN_VALUE";
      lParam.DbType = DbType.Int32;
      lParam.Direction = ParameterDirection.ReturnValue;
      pCommand.Parameters.Add(lParam);

      // Operation
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@Operation";
      lParam.DbType = DbType.Int16;
      lParam.Direction = ParameterDirection.Input;
      pCommand.Parameters.Add(lParam);

      // TableName
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@TableName";
      lParam.DbType = DbType.String;
      lParam.Direction = ParameterDirection.Input;
      lParam.Size = 250;
      pCommand.Parameters.Add(lParam);

      // TempTable
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@TempTable";
      lParam.DbType = DbType.String;
      lParam.Direction = ParameterDirection.Input;
      pCommand.Parameters.Add(lParam);

      // ColList
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@ColList";
      lParam.DbType = DbType.String;
      lParam.Direction = ParameterDirection.Input;
      pCommand.Parameters.Add(lParam);

      // ColumnName
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@ColumnName";
      lParam.DbType = DbType.String;
      lParam.Direction = ParameterDirection.Input;
      lParam.Size = 250;
      pCommand.Parameters.Add(lParam);

      // Bump
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@Bump";
      lParam.DbType = DbType.Int32;
      lParam.Direction = ParameterDirection.Input;
      pCommand.Parameters.Add(lParam);

      // NextId
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@NextId";
      lParam.DbType = DbType.Int64;
      // InputOutput lets the procedure hand back the first reserved id through the same parameter.
      lParam.Direction = ParameterDirection.InputOutput;
      pCommand.Parameters.Add(lParam);

      return pCommand;
    }

    /// <summary>
    /// Executes a command to allocate IDs.
    /// </summary>
    /// <param name="pCommand">Command to execute.</param>
    /// <param name="pTableName">Table in which the column is located. </param>
    /// <param name="pColumnName"> Column for which ID's are being allocated.</param>
    /// <param name="pBump">Number of ID's to allocate.</param>
    /// <returns> The new ID.</returns>
    public static long DoAllocationOperation(DbCommand pCommand, string pTableName, string pColumnName, int pBump) {
      pCommand.Parameters["@Operation"].Value = (int)OpType.AllocateIdBlock;
      pCommand.Parameters["@TableName"].Value = pTableName;
      pCommand.Parameters["@ColumnName"].Value = pColumnName;
      pCommand.Parameters["@Bump"].Value = pBump;
      pCommand.ExecuteNonQuery();
      // The cast throws if the procedure leaves NextId as DBNull, since it was never given an
      // input value.
      return (long)pCommand.Parameters["@NextId"].Value;
    }


    /// <summary>
    /// Build a command that copies data from a temporary table to a real table.
    /// </summary>
    /// <param name="pCommand">Command to prepare.</param>
    /// <returns> Instance set up to copy temp data to a real table. </returns> 
    public static DbCommand BuildInsertOperationCommand(DbCommand pCommand) {
      pCommand.CommandType = CommandType.StoredProcedure;
      pCommand.CommandText = PROCNAME;
      pCommand.Parameters.Clear();
      DbParameter lParam;

      // Return Value
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@RETURN_VALUE";
      lParam.DbType = DbType.Int32;
      lParam.Direction = ParameterDirection.ReturnValue;
      pCommand.Parameters.Add(lParam);

      // Operation
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@Operation";
      lParam.DbType = DbType.Int16;
      lParam.Direction = ParameterDirection.Input;
      pCommand.Parameters.Add(lParam);

      // TableName
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@TableName";
      lParam.DbType = DbType.String;
      lParam.Direction = ParameterDirection.Input;
      lParam.Size = 250;
      pCommand.Parameters.Add(lParam);

      // TempTable
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@TempTable";
      lParam.DbType = DbType.String;
      lParam.Direction = ParameterDirection.Input;
      lParam.Size = 250;
      pCommand.Parameters.Add(lParam);

      // ColList
      lParam = pCommand.CreateParameter();
      lParam.ParameterName = "@ColList";
      lParam.DbType = DbType.String;
      lParam.Direction = ParameterDirection.Input;
      lParam.Size = 4000;
      pCommand.Parameters.Add(lParam);

      return pCommand;
    }

    /// <summary>
    /// Enxecute a command to copy data from a temporary table to a real table.
    /// </summary>
    /// <param name="pCommand">Command to execute. </param>
    /// <param name="pTableName">Name of real tble. </param>
    /// <param name="pTempTable">Name of temp table. </param>
    /// <param name="pColumnList">Names of columns to copy.</param>
    public static void DoInsertOperation(DbCommand pCommand, string pTableName, string pTempTable, string pColumnList) {
      pCommand.Parameters["@Operation"].Value = (int)OpType.Insert;
      pCommand.Parameters["@TableName"].Value = pTableName;
      pCommand.Parameters["@TempTable"].Value = pTempTable;
      pCommand.Parameters["@ColList"].Value = pColumnList;
      pCommand.ExecuteNonQuery();
    }
  }

  /// <summary>
  /// A class to use an IDENTITY column in a table as a source of temp ID generation. 
  /// </summary>
  [Serializable]
  public class SqlServerIdentityIdGenerator : IIdentityIdGenerator {

    internal interface INextIdGroup {
      long GetNextIds(int pCount, AdoHelper pAdoHelper);
    }

    internal class NextIdGroup : INextIdGroup {
        EntityColumn mEntityColumn;

        public NextIdGroup(EntityColumn pEntityColumn) {
            mEntityColumn = pEntityColumn;
        }

        public long GetNextIds(int pCount, AdoHelper pAdoHelper) {
            // The lock name is per entity type and column, so allocations for different columns do
            // not block each other.
            string lLockMoniker = "Identity lock - " + mEntityColumn.EntityType.Name + "." + mEntityColumn.ColumnName;
            // A separate connection is used because a Session-owned app lock is tied to the
            // connection that took it.
            using (var lCommand1 = pAdoHelper.CreateDbConnection()) {
              lCommand1.Open();
              using (var lCommand = pAdoHelper.CreateDbCommand(lCommand1)) {
                GetAppLock(lCommand, lLockMoniker);
                try {
                  return AllocateNextIds(lCommand, mEntityColumn, pCount, pAdoHelper);
                } finally {
                  ReleaseAppLock(lCommand, lLockMoniker);
                }
              }
            }
        }

        private long AllocateNextIds(IDbCommand pCommand, EntityColumn pEntityColumn,
                                      int pCount, AdoHelper pAdoHelper)
        {
            string lServerExt = DataSourceResolver.GetDataSourceExtension(pAdoHelper.RdbKey);
            EntityTable lPrototypeTable = EntityTypeInfo.GetPrototypeTable(pEntityColumn.EntityType,lServerExt);

            string lColName = "\"" + lPrototypeTable.GetDataSourceColumnName(mEntityColumn) + "\"";

            RdbTableMappingInfo lInfo = RdbTableMappingInfo.GetFromTable(lPrototypeTable);

            // Expect that the schema will be incorporated in the SourceOwnerName
            string lIdenTableName = lInfo.SourceOwnerName + "." + lInfo.SourceTableName;
            string lQuotedTablename =  "\"" + lInfo.SourceOwnerName + "\"." + "\"" + lInfo.SourceTableName + "\"";
            pCommand.Parameters.Clear();
            pCommand.CommandType = CommandType.Text;
            pCommand.CommandText = "SELECT IDENT_CURRENT('" + lIdenTableName + "')";
            // IDENT_CURRENT returns a decimal or null, so the value is converted to long rather
            // than cast.
            long lNextId = (long)Convert.ChangeType(pCommand.ExecuteScalar(), typeof(long));
            // A current value of zero is treated as one, so the block then starts at 2.
            if (lNextId == 0) {
                lNextId = 1;
            }
            if (lNextId < 0) {
                throw new NotSupportedException("Negative Identity column values are not supported");
            }

            // The reserved block is the pCount values after the current identity: current 10 and
            // count 5 give 11 through 15.
            long lIdFrom = lNextId + 1;
            long lIdTo = lNextId + pCount;
            // Because identity columns can have gaps, need to retry checkident until we
		        // get contiguous ids
            int lCnt = 1;
            while (lCnt > 0){
              // Reseeding to the block's last value makes the next server-generated identity land
              // after the block.
              pCommand.CommandText = string.Format("DBCC CHECKIDENT ('{0}', RESEED, {1})", lIdenTableName, lIdTo);

              pCommand.ExecuteNonQuery();

              pCommand.CommandText = string.Format("select count(*) from {0} where {1} between {2} and {3}",
                                                   lQuotedTablename, lColName, lIdFrom, lIdTo);
              // Any existing rows inside the range mean the block clashes, so it is moved past it
              // and reseeded again.
              lCnt = (int)pCommand.ExecuteScalar();
              if (lCnt > 0){
                // With current 10 and count 5, a clash in 11..15 moves the block to 16..20.
                lNextId = lIdTo;
                lIdFrom = lNextId + 1;
                lIdTo = lNextId + pCount;
              }
            }
            // The return value is the first id of the block; the caller assigns it and the next
            // pCount - 1 values.
            return lIdFrom;
        }

        private void GetAppLock(IDbCommand pCommand, string pMoniker)
        {
            pCommand.Parameters.Clear();

            IDbDataParameter lParam;

            // Return Value
            lParam = pCommand.CreateParameter();
            lParam.ParameterName = "@RETURN_VALUE";
            lParam.DbType = DbType.Int32;
            lParam.Direction = ParameterDirection.ReturnValue;
            // The return value holds the sp_getapplock result; negative codes mean the lock was
            // not granted and end in an exception.
            lParam.Size = 0;
            IDbDataParameter lReturnParam = lParam;
            pCommand.Parameters.Add(lParam);

            // Resource
            lParam = pCommand.CreateParameter();
            lParam.ParameterName = "@Resource";
            lParam.DbType = DbType.String;
            lParam.Direction = ParameterDirection.Input;
            lParam.Value = pMoniker;
            pCommand.Parameters.Add(lParam);

            // LockMode
            lParam = pCommand.CreateParameter();
            lParam.ParameterName = "@LockMode";
            lParam.DbType = DbType.String;
            lParam.Direction = ParameterDirection.Input;
            // Exclusive mode lets only one session allocate for this column at a time.
            lParam.Value = "Exclusive";
            pCommand.Parameters.Add(lParam);

            // LockowOwner
            lParam = pCommand.CreateParameter();
            lParam.ParameterName = "@LockOwner";
            lParam.DbType = DbType.String;
            lParam.Direction = ParameterDirection.Input;
            // Session ownership keeps the lock beyond any transaction, which is why it must be
            // released explicitly.
            lParam.Value = "Session";
            pCommand.Parameters.Add(lParam);

            pCommand.CommandType = CommandType.StoredProcedure;
            pCommand.CommandText = "sp_getapplock";
            pCommand.ExecuteNonQuery();

            if ((int)lReturnParam.Value < 0)
            {
                throw new PersistenceServerException("Unable to execute 'sp_getapplock'");
            }
        }

        private void ReleaseAppLock(IDbCommand pCommand, string pMoniker)
        {
            pCommand.Parameters.Clear();

            IDbDataParameter lParam;

            // Return Value
            lParam = pCommand.CreateParameter();
            lParam.ParameterName = "@RETURN_VALUE";
            lParam.DbType = DbType.Int32;
            lParam.Direction = ParameterDirection.ReturnValue;
            IDbDataParameter lReturnParam = lParam;
            pCommand.Parameters.Add(lParam);

            // Resource
            lParam = pCommand.CreateParameter();
            lParam.ParameterName = "@Resource";
            lParam.DbType = DbType.String;
            lParam.Direction = ParameterDirection.Input;
            lParam.Value = pMoniker;
            pCommand.Parameters.Add(lParam);

            // LockowOwner
            lParam = pCommand.CreateParameter();
            lParam.ParameterName = "@LockOwner";
            lParam.DbType = DbType.String;
            lParam.Direction = ParameterDirection.Input;
            lParam.Value = "Session";
            pCommand.Parameters.Add(lParam);

            pCommand.CommandType = CommandType.StoredProcedure;
            pCommand.CommandText = "sp_releaseapplock";
            pCommand.ExecuteNonQuery();

            if ((int)lReturnParam.Value < 0)
            {
                throw new PersistenceServerException("Unable to execute 'sp_releaseapplock'");
            }
        }
    }

    internal class NextIdGroupUsingProc : INextIdGroup
    {
        EntityColumn mEntityColumn;

        public NextIdGroupUsingProc(EntityColumn pEntityColumn)
        {
            mEntityColumn = pEntityColumn;
        }

        public long GetNextIds(int pCount, AdoHelper pAdoHelper)
        {
            // Determine current db name to be used with lookup of db specific extension entity type.
            EntityColumn lColumn = mEntityColumn;
            string lServerExt = DataSourceResolver.GetDataSourceExtension(pAdoHelper.RdbKey);
            EntityTable lPrototypeTable = EntityTypeInfo.GetPrototypeTable(lColumn.EntityType,lServerExt);
            RdbTableMappingInfo lInfo = RdbTableMappingInfo.GetFromTable(lPrototypeTable);
			      // The name joins owner and table with a dot unquoted, unlike the quoted form
			      // used for the count query.
			      string lTableName = lInfo.SourceOwnerName + "." + lInfo.SourceTableName;
			      string lColumnName = lPrototypeTable.GetDataSourceColumnName(mEntityColumn);
            using (var lCommand1 = pAdoHelper.CreateDbConnection()) {
              lCommand1.Open();
              using (var lCommand = SqlServerIdentityGeneratorProc.BuildAllocateOperationCommand(
                          pAdoHelper.CreateDbCommand(lCommand1)))
              {
                // The procedure does the reservation itself and returns the first id through
                // @NextId.
                return SqlServerIdentityGeneratorProc.DoAllocationOperation(lCommand, lTableName, lColumnName, pCount);
              }
            }
        }
    }

    private IIdGenerator mNextIdGenerator;

    /// <summary>
    /// Gets or sets the <see cref="IIdGenerator"/> that will be used for generating
    /// ULongTempIds for columns other than those of type Guid.  The default is a
    /// <see cref="NullIdGenerator"/>.
    /// </summary>
    public IIdGenerator NextIdGenerator {
      get { return mNextIdGenerator; }
      set { mNextIdGenerator = value; }
    }

    /// <summary>
    /// Gets the collection of all <see cref="UniqueId"/> objects that have been generated as ULongTempIDs.
    /// </summary>
    /// <value>A <see cref="UniqueIdCollection"/> of all ULongTempIDs which have been generated or assigned
    /// to identity columns as temp ids.</value>
    public UniqueIdCollection TempIds {
      get {
        UniqueIdCollection lTempIds = new UniqueIdCollection();
        lTempIds.AddRange(NextIdGenerator.TempIds);
        lTempIds.AddRange(mTempIds);
        return lTempIds;
      }
    }

    /// <summary>
    /// Temp ids for auto-increment columns are negative and count down, keeping them apart from
    /// positive real identity values.
    /// </summary>
    private long mNextId = -100;
    private UniqueIdCollection mTempIds = new UniqueIdCollection();

    /// <summary>
    /// Creates a new instance of SqlServerIdentityIdGenerator.
    /// </summary>
    public SqlServerIdentityIdGenerator() {
      mNextIdGenerator = new NullIdGenerator();
    }

    /// <summary>
    /// Used to determine the compatibility of this <see cref="IIdGenerator" /> with a given set of metadata.
    /// If this method returns false, this instance should not be used to generate ID's for the <see cref="DataSource"/>
    /// for which the key was created.
    /// </summary>
    /// <param name="pDsKey">The MetaData used by the EntityManager to which
    /// this IIdGenerator has been assigned.</param>
    /// <returns>True if this can be used to generate IDs for the EntityManager's RuntimeMetadata.</returns>
    public bool IsApplicable(IDataSourceKey pDsKey) {
      RdbKey lRdbKey = pDsKey as RdbKey;
      if (lRdbKey == null) return false;
      switch (lRdbKey.DatabaseDriver.DatabaseProduct) {
        case DatabaseProduct.MSSQLServer:
        case DatabaseProduct.SybaseAdaptiveServerEnterprise:
          return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the next available ULongTempID for a particular <see cref="EntityColumn"/>.  For any column that
    /// is not AutoIncrementing, the <see cref="NextIdGenerator"/> will be utilized.
    /// </summary>
    /// <param name="pColumn">The EntityColumn for which a new ULongTempId should be genearted.</param>
    /// <returns>A new ULongTempId that is unique within this <see cref="EntityManager"/> 
    /// across all tables that use it as a default IdGenerator.  </returns>
    public object GetNextTempId(EntityColumn pColumn) {
      if (pColumn.IsAutoIncrementing) {
        // The id is converted to the column's type, so that type must hold negative numbers or the
        // conversion throws.
        object lId = Convert.ChangeType(mNextId, pColumn.DataType);
        mTempIds.Add(new UniqueId(pColumn, lId));
        mNextId--;
        return lId;
      }
      return NextIdGenerator.GetNextTempId(pColumn);
    }

    /// <summary>
    /// Determines whether a <see cref="UniqueId"/> represents a valid UniqueTempId that
    /// could have been generated by this IdGenerator.  The check will be made on the 
    /// UniqueTempID's value and its owning column's DataType.
    /// </summary>
    /// <param name="pUniqueId">The UniqueId to check.</param>
    /// <returns>True if the specified <see cref="UniqueId"/> represents a valid UniqueTempId.</returns>
    public bool IsTempId(UniqueId pUniqueId) {
      // Only ids handed out by this instance count, looked up in the recorded set rather than by
      // sign.
      if (pUniqueId.Column.IsAutoIncrementing)
        return mTempIds.Contains(pUniqueId);
      else
        return NextIdGenerator.IsTempId(pUniqueId);
    }

    /// <summary>
    /// Resets this instance of SqlServerIdentityIdGenerator.
    /// </summary>
    public void Reset(){
      NextIdGenerator.Reset();
      // After a reset numbering restarts at -1 instead of the initial -100.
      mNextId = -1;
      mTempIds.Clear();
    }

    /// <summary>
    /// Gets a <see cref="UniqueIdMap"/> that maps a list of <see cref="UniqueId"/>
    /// objects to new "real" values for server generated UniqueId objects.
    /// </summary>
    /// <remarks>If the <see cref="UniqueIdCollection"/> contains no identity column ids, then this
    /// method essentially delegates to the next <see cref="IIdGenerator.GetRealIdMap"/> in the chain.</remarks>
    /// <param name="pTempIds">The list of UniqueIds to be mapped.  These UniqueIds 
    /// are should all refer to a single database.</param>
    /// <param name="pDataSourceKey">The <see cref="IDataSourceKey"/> for the database in
    /// which to get real values from.</param>
    /// <returns>A <see cref="UniqueIdMap"/>
    /// object which maps the incoming <see cref="UniqueId"/> objects to their new, "real" values.</returns>
    public UniqueIdMap GetRealIdMap(UniqueIdCollection pTempIds, IDataSourceKey pDataSourceKey) { 
      AdoHelper lDb = ((RdbKey)pDataSourceKey).AdoHelper;
      if (!pTempIds.ContainsIdentityIds) {
        return NextIdGenerator.GetRealIdMap(pTempIds, pDataSourceKey);
      }
      // Must be regular sql
      UniqueIdMap lRealIds = new UniqueIdMap();
      UniqueIdCollection lNonIdentityTempIds = new UniqueIdCollection();
      Dictionary<EntityColumn, IList> lIdBlocks = new Dictionary<EntityColumn, IList>();
      EntityColumn lCurrColumn = null;
      IList lCurrBlock = null;
      // The ids are sorted so each column's ids arrive together; a column seen again after another
      // would get a new list and overwrite its earlier one.
      foreach (UniqueId lUId in new IterSort(pTempIds)) {
        EntityColumn lColumn = lUId.Column;
        if (lColumn.IsAutoIncrementing) {
          if (!lColumn.Equals(lCurrColumn)) {
            lCurrBlock = lIdBlocks[lColumn] = new ArrayList();
            lCurrColumn = lColumn;
          }
          lCurrBlock.Add(lUId);
        } else {
          lNonIdentityTempIds.Add(lUId);
        }
      }
      foreach (KeyValuePair<EntityColumn, IList> lItem in lIdBlocks) {
        EntityColumn lColumn = lItem.Key;
        lCurrBlock = lItem.Value;
        // One block is reserved per column, sized to the number of temp ids for it.
        long lNextId = GetNextIdGroup(pDataSourceKey, lColumn).GetNextIds(lCurrBlock.Count, lDb);
        foreach (UniqueId lUId in lCurrBlock) {
          // Ids are assigned in ascending order across the block in the order they were collected.
          object lId = Convert.ChangeType(lNextId, lColumn.DataType);
          lRealIds.Add(lUId, lId);
          lNextId++;
        }
      }
      if (lNonIdentityTempIds.Count > 0) {
        // Ids of other columns go to the chained generator and its map is merged in.
        lRealIds.AddMap(NextIdGenerator.GetRealIdMap(lNonIdentityTempIds, pDataSourceKey));
      }
      return lRealIds;
    }

    private INextIdGroup GetNextIdGroup(IDataSourceKey pDataSourceKey, EntityColumn pColumn) {
      // The key chooses between the stored procedure and the app-lock-and-reseed path.
      return ((RdbKey)pDataSourceKey).UseSqlIdentityProc ?
        (INextIdGroup) new NextIdGroupUsingProc(pColumn) : (INextIdGroup) new NextIdGroup(pColumn); 
    }
  }
}
