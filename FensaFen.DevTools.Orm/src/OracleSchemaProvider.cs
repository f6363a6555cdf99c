/*
 * Reads Oracle's data dictionary views to describe tables, views, stored procedures, their
 * columns, primary keys and foreign keys for the ORM tooling. Object lists and column tables are
 * queried fresh on each call. Key and foreign-key rows are fetched once per schema by LoadSchema
 * and kept in in-memory lists that later lookups filter. GetPrimaryKeyColumns and both
 * GetFkSchemas overloads call LoadSchema first, so the caches hold the schema before they are
 * searched. Schema and object names are spliced into the SQL text through EscapeLiteral.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using FensaFen.Rdb;
using FensaFen.Util;
using System.Globalization;
namespace FensaFen.DevTools.Orm {
  public class OracleSchemaProvider : DbSchemaProvider {
    /// <summary>
    /// Starts with empty caches, which fill lazily as LoadSchema runs for each schema.
    /// </summary>
    public OracleSchemaProvider (AdoHelper pHelper) : base (pHelper) {
      this.mCatalogConstraints = new List<object[]> ();
      this.mCatalogPKeys = new List<object[]> ();
      this.mSchemaList = new List<String> ();
    }

    /// <summary>
    /// Joins each enabled referential ('R') constraint to its own columns and to the columns of the
    /// key it references, pairing them by position, so a two-column foreign key yields two rows.
    /// The row layout is constraint name, PK owner, PK table, PK column, FK owner, FK table, FK
    /// column, and the index-based reads in GetFkSchemas and AddFkSchemas depend on it. The text
    /// ends inside the WHERE clause so LoadSchemaConstraints can append AND conditions and its
    /// ORDER BY.
    /// </summary>
    private String FkSchemaSelect = "SELECT cons.constraint_name, " +
                                                       "pkcols.owner pkowner, " +
                                                       "pkcols.table_name pktable, " +
                                                       "pkcols.column_name pkcolumn, " +
                                                       "fkcols.owner fkowner, " +
                                                       "fkcols.table_name fktable, " +
                                                       "fkcols.column_name fkcolumn " +
                                                    "FROM all_constraints cons, " +
                                                       "all_cons_columns fkcols, " +
                                                       "all_cons_columns pkcols " +
                                                    "WHERE cons.constraint_type = 'R' " +
                                                       "AND cons.status = 'ENABLED' " +
                                                       "AND cons.constraint_name = fkcols.constraint_name " +
                                                       "AND cons.owner = fkcols.owner " +
                                                       "AND cons.r_constraint_name = pkcols.constraint_name " +
                                                       "AND cons.r_owner = pkcols.owner " +
                                                       "AND pkcols.position = fkcols.position";

    /// <summary>
    /// Exact, case-sensitive membership test against msSysOwners: "SYS" returns true, "sys" returns
    /// false.
    /// </summary>
    public static bool IsSysObject (String pSchema) {
      if (!msSysOwners.Contains (pSchema)) return false;
      return true;
    }

    /// <summary>
    /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. A'B becomes A''B.
    /// Null passes through, and String.Format then renders it as empty text.
    /// </summary>
    private static String EscapeLiteral (String pValue) {
      return pValue == null ? null : pValue.Replace ("'", "''");
    }

    public override BindableList<MetaTable> GetMetaTables (String pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      var tables = new BindableList<MetaTable> ();
      // The inner query sorts by name before the outer ROWNUM filter, so pMaxCount yields the
      // first N objects alphabetically. Filtering ROWNUM in the same query level would cut rows
      // before sorting. Names starting with BIN$ are recycle-bin objects.
      String sqlTemplate = "SELECT OWNER, OBJECT_NAME, OBJECT_TYPE FROM " +
                             "(SELECT * FROM ALL_OBJECTS WHERE OBJECT_TYPE IN ('TABLE', 'VIEW') AND STATUS = 'VALID' " +
                             "AND OBJECT_NAME NOT LIKE 'BIN$%' {0} {1} ORDER BY OBJECT_NAME ASC) WHERE ROWNUM <= {2}";

      String schemaClause = "";
      // Owner matching is case-insensitive here because both sides are upper-cased, unlike the
      // exact owner comparisons in the column and key queries.
      if (!String.IsNullOrEmpty (pSchemaName)) schemaClause = String.Format ("AND UPPER(OWNER) = '{0}'", EscapeLiteral (pSchemaName.ToUpper ()));

      String sysClause = "";
      // Without system objects, only owners whose default tablespace is not SYSAUX, SYSTEM or TEMP
      // are listed; this reads DBA_USERS, not msSysOwners.
      if (!pIncludeSystemObjects) sysClause = "AND OWNER IN (SELECT USERNAME FROM DBA_USERS WHERE DEFAULT_TABLESPACE NOT IN ('SYSAUX', 'SYSTEM', 'TEMP'))";

      // Example: schema "hr", system objects excluded, max 50 gives "... AND UPPER(OWNER) = 'HR'
      // AND OWNER IN (...) ORDER BY OBJECT_NAME ASC) WHERE ROWNUM <= 50".
      String sql = String.Format (sqlTemplate, schemaClause, sysClause, pMaxCount);
      var rows = this.AdoHelper.Select (sql);
      foreach (object[] row in rows) {
        var table = new MetaTable ();
        table.Owner = (String) row[0];
        table.SqlTableName = (String) row[1];
        // Any other object type is skipped rather than added.
        String type = ((String) row[2]).Trim ();
        if (type == "TABLE") {
          table.SourceType = EntitySourceType.Table;
        } else if (type == "VIEW") {
          table.SourceType = EntitySourceType.View;
        } else continue;
        tables.Add (table);
      }
      return tables;
    }

    // copied from above and adjusted slightly for procs
    public override BindableList<MetaProcedure> GetMetaProcedures (String pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      var procedures = new BindableList<MetaProcedure> ();
      // Same query shape as GetMetaTables, restricted to OBJECT_TYPE 'PROCEDURE', so standalone
      // functions and procedures inside packages are not listed.
      String sqlTemplate = "SELECT OWNER, OBJECT_NAME FROM " +
                             "(SELECT * FROM ALL_OBJECTS WHERE OBJECT_TYPE = 'PROCEDURE' AND STATUS = 'VALID' " +
                             "AND OBJECT_NAME NOT LIKE 'BIN$%' {0} {1} ORDER BY OBJECT_NAME ASC) WHERE ROWNUM <= {2}";

      String schemaClause = "";
      if (!String.IsNullOrEmpty (pSchemaName)) schemaClause = String.Format ("AND UPPER(OWNER) = '{0}'", EscapeLiteral (pSchemaName.ToUpper ()));

      String sysClause = "";
      if (!pIncludeSystemObjects) sysClause = "AND OWNER IN (SELECT USERNAME FROM DBA_USERS WHERE DEFAULT_TABLESPACE NOT IN ('SYSAUX', 'SYSTEM', 'TEMP'))";

      String sql = String.Format (sqlTemplate, schemaClause, sysClause, pMaxCount);
      var rows = this.AdoHelper.Select (sql);
      foreach (object[] row in rows) {
        var procedure = new MetaProcedure ();
        procedure.Owner = (String) row[0];
        procedure.SqlProcedureName = (String) row[1];
        procedures.Add (procedure);
      }
      return procedures;
    }

    /// <summary>
    /// Entities not backed by a database object go to the base class. Tables and views get a
    /// schema-only DataTable built from ALL_TAB_COLUMNS, one DataColumn per column in column_id
    /// order. Any other source type raises an exception.
    /// </summary>
    public override DataTable GetDataTable (MetaEntity pMetaEntity, out IDataAdapter pAdapter) {
      if (pMetaEntity.SourceType == EntitySourceType.Entity) {
        return base.GetDataTable (pMetaEntity, out pAdapter);
      } else if (pMetaEntity.SourceType != EntitySourceType.Table &&
          pMetaEntity.SourceType != EntitySourceType.View) {
        throw new FensaFen.Util.FensaFenException ("MetaEntity.SourceType not specified.");
      }
      DataTable table;
      using (var x = new ConnectionHelper(this.Connection)) {
        // Owner and table name are compared exactly, so they must match the dictionary's stored
        // case, as GetMetaTables returns them.
        String fromTable = String.Format ("SELECT owner, table_name, column_name, data_type, " +
                                          "char_length, data_precision, data_scale, nullable, column_id " +
          "FROM ALL_TAB_COLUMNS " +
          "WHERE owner = '{0}' and TABLE_NAME = '{1}' " +
          "ORDER BY column_id", EscapeLiteral (pMetaEntity.MetaTable.Owner), EscapeLiteral (pMetaEntity.MetaTable.SqlTableName));

        // The adapter that runs the column query is returned to the caller through pAdapter.
        pAdapter = this.AdoHelper.CreateDbDataAdapter (this.Connection, fromTable);
        DataSet dataset = new DataSet ();
        pAdapter.Fill (dataset);
        // No rows means the owner and table pair matched nothing in ALL_TAB_COLUMNS, reported as a
        // missing schema.
        if (dataset.Tables.Count == 0 || dataset.Tables[0].Rows.Count == 0)
          throw new FensaFen.Util.FensaFenException ("Schema not found.");

        table = new DataTable ();
        foreach (DataRow row in dataset.Tables[0].Rows) {
          DataColumn column = new DataColumn ((String) row["column_name"]);
          Type type;
          int maxLen;
          // char_length comes back as an Oracle NUMBER and is unboxed as decimal.
          this.GetDataType ((String) row["data_type"], (decimal) row["char_length"], out type, out maxLen);
          column.DataType = type;
          column.MaxLength = maxLen;
          // Oracle reports nullable as 'Y' or 'N'; only 'Y' allows DBNull.
          column.AllowDBNull = ((String) row["nullable"]) == "Y";
          table.Columns.Add (column);
        }
      }
      // Runs after the ConnectionHelper scope is disposed, on the finished column set.
      this.UpdatePrimaryKey (pMetaEntity, table);
      return table;
    }
    /// <summary>
    /// Maps an Oracle type name to a .NET type. pMaxLen stays -1 except for character types, where
    /// it takes char_length. Examples: VARCHAR2 with char_length 40 gives String and 40; NUMBER
    /// gives decimal and -1 whatever its precision; TIMESTAMP(6) WITH TIME ZONE passes the prefix
    /// test and gives DateTime; an unlisted name such as CLOB falls through to String and -1.
    /// </summary>
    private void GetDataType (String pOracleType, decimal pOracleLen, out Type pType, out int pMaxLen) {
      pMaxLen = -1;
      if (pOracleType == "VARCHAR2" || pOracleType == "VARCHAR" || pOracleType == "CHAR") {
        pType = typeof (String);
        pMaxLen = (int) pOracleLen;
        return;
      }
      if (pOracleType == "NVARCHAR2" || pOracleType == "NVARCHAR" || pOracleType == "NCHAR") {
        pType = typeof (String);
        pMaxLen = (int) pOracleLen;
        return;
      }
      if (pOracleType == "NUMBER" || pOracleType == "FLOAT") {
        pType = typeof (decimal);
        return;
      }
      if (pOracleType == "DATE" || pOracleType.StartsWith ("TIMESTAMP", StringComparison.Ordinal)) {
        pType = typeof (DateTime);
        return;
      }
      if (pOracleType == "LONG") {
        pType = typeof (String);
        return;
      }
      if (pOracleType == "RAW" || pOracleType == "LONGRAW") {
        pType = typeof (byte[]);
        return;
      }
      pType = typeof (String);
    }

    /// <summary>
    /// Returns one table's key column names from the cached key rows. They come in key position
    /// order because the load sorts by table and position. A table without an enabled primary key
    /// gives an empty list. Schema and table are matched exactly.
    /// </summary>
    protected override IList<String> GetPrimaryKeyColumns (String pSchemaName, String pTableName) {
      this.LoadSchema (pSchemaName);
      IList<String> pkeys = new List<String> ();
      List<object[]> rows = this.mCatalogPKeys.FindAll (row =>
                                                              (String) row[0] == pSchemaName
                                                              && (String) row[1] == pTableName
                                                        );
      foreach (object[] row in rows) {
        pkeys.Add ((String) row[2]);
      }
      return pkeys;
    }

    /// <summary>
    /// Collects foreign keys where the table is on either side, referencing or referenced.
    /// &amp;&amp; binds tighter than ||, so a row matches when its PK owner and table, or its FK
    /// owner and table, equal the arguments. Loading only this schema still covers links to other
    /// schemas, because the load takes constraints owned by or referencing it.
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas (String pSchemaName, String pTableName, EntityMap pEntityMap) {
      this.LoadSchema (pSchemaName);
      List<object[]> schemaRows = this.mCatalogConstraints.FindAll (
        row => ((String) row[1] == pSchemaName && ((String) row[2] == pTableName)
                || ((String) row[4] == pSchemaName && (String) row[5] == pTableName)
                ));
      var fkSchemas = new List<FkSchema> ();
      this.AddFkSchemas (fkSchemas, schemaRows, pEntityMap);
      return fkSchemas;
    }

    /// <summary>
    /// Finds the foreign keys from one specific table to another. Both schemas are loaded because
    /// the link may have been cached under either. A null EntityMap keeps every matching row.
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas (String pPkSchemaName, String pPkTableName, String pFkSchemaName, String pFkTableName) {
      this.LoadSchema (pPkSchemaName);
      this.LoadSchema (pFkSchemaName);
      List<object[]> schemaRows = this.mCatalogConstraints.FindAll (
        row => ((String) row[1] == pPkSchemaName && ((String) row[2] == pPkTableName)
                && ((String) row[4] == pFkSchemaName && (String) row[5] == pFkTableName)
                ));
      var fkSchemas = new List<FkSchema> ();
      this.AddFkSchemas (fkSchemas, schemaRows, null);
      return fkSchemas;
    }

    /// <summary>
    /// Turns flat constraint rows into FkSchema objects, one per constraint, each holding its
    /// PK-to-FK column pairs. When entityMap is given, a row counts only if both its PK table and
    /// its FK table are in the map. Example: rows (FK_X, A, P, ID1, A, C, P_ID1) and (FK_X, A, P,
    /// ID2, A, C, P_ID2) give one FkSchema FK_X with two column mappings.
    /// </summary>
    private void AddFkSchemas (IList pFkSchemas, IList pSchemaRows, EntityMap entityMap) {
      FkSchema fkSchema = null;
      foreach (object[] row in pSchemaRows) {
        String constraintName = (String) row[0];
        String pkOwnerName = (String) row[1];
        String pkTableName = (String) row[2];
        String pkColumnName = (String) row[3];
        String fkOwnerName = (String) row[4];
        String fkTableName = (String) row[5];
        String fkColumnName = (String) row[6];
        if ((entityMap == null || entityMap.Contains (pkOwnerName, pkTableName))
          && (entityMap == null || entityMap.Contains (fkOwnerName, fkTableName))) {
          // Consecutive rows with the same constraint name, owners and tables extend the current
          // FkSchema; any change starts a new one. This relies on the rows of one constraint being
          // adjacent, which the ORDER BY of the constraint load provides.
          if (fkSchema == null
              || constraintName != fkSchema.FkName
              || pkOwnerName != fkSchema.PkOwnerName || pkTableName != fkSchema.PkTableName
              || fkOwnerName != fkSchema.FkOwnerName || fkTableName != fkSchema.FkTableName) {
            fkSchema = new FkSchema (constraintName, pkOwnerName, pkTableName, fkOwnerName, fkTableName);
            pFkSchemas.Add (fkSchema);
          }
          fkSchema.AddColumnMapping (pkColumnName, fkColumnName);
        }
      }
    }

    /// <summary>
    /// Loads a schema's keys and constraints once; later calls for the same name return at once.
    /// The name is added only after both loads. If it were added before LoadSchemaConstraints,
    /// every row of that load would have this schema as PK or FK owner and would be dropped by its
    /// duplicate check. Names are compared case-sensitively.
    /// </summary>
    private void LoadSchema (String pSchemaName) {
      if (this.mSchemaList.Contains (pSchemaName)) return;
      using (var x = new ConnectionHelper (this.Connection)) {
        this.LoadSchemaKeys (pSchemaName);
        this.LoadSchemaConstraints (pSchemaName);
        this.mSchemaList.Add (pSchemaName);
      }
    }
    /// <summary>
    /// Owner names that IsSysObject treats as system schemas.
    /// </summary>
    private static List<String> msSysOwners = new List<string> (new string[] {
        "ANONYMOUS",
        "CTXSYS",
        "DBSNMP",
        "DMSYS",
        "EXFSYS",
        "HYSYS",
        "IX",
        "MDSYS",
        "MGMT_VIEW",
        "OLAPSYS",
        "ORDPLUGINS",
        "ORDSYS",
        "OUTLN",
        "SI_INFORMTN_SCHEMA",
        "SYS",
        "SYSMAN",
        "SYSTEM",
        "WKPROXY",
        "WKSYS",
        "WK_TEST",
        "WMSYS",
        "XDB",
    });
    /// <summary>
    /// Appends one row per enabled primary-key column of every table in the schema: owner, table,
    /// column, position. Sorting by table and position keeps each key's columns in order, and
    /// GetPrimaryKeyColumns returns them in that order.
    /// </summary>
    private void LoadSchemaKeys (String pSchemaName) {
      String sql = String.Format (CultureInfo.InvariantCulture,
        "SELECT cols.owner, cols.table_name, cols.column_name, cols.position " +
           "FROM all_constraints cons, all_cons_columns cols " +
           "WHERE cons.owner = '{0}' " +
           "AND cons.constraint_type = 'P' " +
           "AND cons.status = 'ENABLED' " +
           "AND cons.constraint_name = cols.constraint_name " +
           "AND cons.owner = cols.owner " +
         "ORDER BY cols.table_name, cols.position",
         EscapeLiteral (pSchemaName));
      using (System.Data.Common.DbCommand command = this.AdoHelper.CreateDbCommand (this.Connection)) {
        command.CommandText = sql;
        using (IDataReader reader = command.ExecuteReader()) {
          while (reader.Read ()) {
            object[] row = new Object[reader.FieldCount];
            reader.GetValues (row);
            this.mCatalogPKeys.Add (row);
          }
        }
      }
    }
    /// <summary>
    /// Sorting by FK column position also keeps each constraint's column pairs in key order, so
    /// AddFkSchemas adds its mappings in that order.
    /// </summary>
    private void LoadSchemaConstraints (String pSchemaName) {
      // Loads links where the schema owns either the FK or the referenced PK. Links already cached
      // by a previously loaded schema at the other end are skipped.
      String sql = String.Format (CultureInfo.InvariantCulture, this.FkSchemaSelect + " AND (cons.owner = '{0}' OR cons.r_owner = '{0}') ORDER BY cons.owner, cons.constraint_name, fkcols.position", EscapeLiteral (pSchemaName));
      using (System.Data.Common.DbCommand command = this.AdoHelper.CreateDbCommand (this.Connection)) {
        command.CommandText = sql;
        using (IDataReader reader = command.ExecuteReader()) {
          while (reader.Read ()) {
            object[] row = new Object[reader.FieldCount];
            reader.GetValues (row);
            // Example: after schema A is loaded, loading B returns a link from B.C to A.P again. A
            // is in mSchemaList, so the row is dropped instead of cached twice.
            if (this.mSchemaList.Contains ((String) row[1]) || this.mSchemaList.Contains ((String) row[4])) continue;
            this.mCatalogConstraints.Add (row);
          }
        }
      }
    }
    /// <summary>
    /// Foreign-key rows in the FkSchemaSelect layout, from all schemas loaded so far. Nothing in
    /// this class removes entries.
    /// </summary>
    private List<object[]> mCatalogConstraints;
    /// <summary>
    /// Primary-key rows [owner, table, column, position] from LoadSchemaKeys, for every loaded
    /// schema.
    /// </summary>
    private List<object[]> mCatalogPKeys;
    /// <summary>
    /// Schemas whose keys and constraints are already in the two caches.
    /// </summary>
    private List<String> mSchemaList;
  }
}
