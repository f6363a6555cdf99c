using System;
using System.Collections.Generic;
using System.Data.Common;
using FensaFen.Rdb;
using FensaFen.Util;
using System.Collections;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// Reads tables, procedures and key metadata from the DB2 SYSIBM catalog views.
  /// </summary>
  public class DB2SchemaProvider : DbSchemaProvider {
    public DB2SchemaProvider(AdoHelper pHelper)
      : base(pHelper) {
    }

    public override BindableList<MetaTable> GetMetaTables(string pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      string sqlBase = "select TABLE_SCHEM, TABLE_NAME, TABLE_TYPE  from SYSIBM.SQLTABLES ";
      string sqlFromPart = "";

      // A null or empty schema lists objects from all schemas.
      if (pSchemaName == null || pSchemaName.Length == 0) {
        sqlFromPart = "";
      }
      else {
        // The schema name is placed inside a quoted literal, so embedded quotes are doubled first.
        sqlFromPart = String.Format(" where TABLE_SCHEM = '{0}' ", EscapeLiteral(pSchemaName));
      }

      // pMaxCount caps rows both in SQL and in the loop. For example, 50 yields "FETCH FIRST 50
      // ROWS ONLY".
      sqlFromPart += String.Format(" FETCH FIRST {0} ROWS ONLY", pMaxCount);
      IList rows = AdoHelper.Select(sqlBase + sqlFromPart);

      BindableList<MetaTable> metaTables = new BindableList<MetaTable>();
      foreach (Object[] row in rows) {
        MetaTable metaTable = new MetaTable();
        metaTable.Owner = (string)row[0];
        metaTable.SqlTableName = (string)row[1];
        // The type is trimmed before comparing. Anything other than TABLE, such as VIEW or ALIAS,
        // becomes a view.
        string type = ((string)row[2]).Trim();
        metaTable.SourceType = (type == "TABLE") ? EntitySourceType.Table : EntitySourceType.View;
        metaTables.Add(metaTable); // Add before checking in case parent is set.

        if (metaTables.Count == pMaxCount) {
          break;
        }
      }
      return metaTables;
    }

    public override BindableList<MetaProcedure> GetMetaProcedures(string pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      string sqlBase = "select PROCEDURE_SCHEM, PROCEDURE_NAME from SYSIBM.SQLPROCEDURES ";
      string sqlFromPart = "";

      if (pSchemaName == null || pSchemaName.Length == 0) {
        sqlFromPart = "";
      }
      else {
        sqlFromPart = String.Format(" where PROCEDURE_SCHEM = '{0}' ", EscapeLiteral(pSchemaName));
      }
      sqlFromPart += String.Format(" FETCH FIRST {0} ROWS ONLY", pMaxCount);
      IList rows = AdoHelper.Select(sqlBase + sqlFromPart);

      BindableList<MetaProcedure> metaProcedures = new BindableList<MetaProcedure>();
      foreach (Object[] row in rows) {
        MetaProcedure metaProcedure = new MetaProcedure();
        metaProcedure.Owner = (string)row[0];
        metaProcedure.SqlProcedureName = (string)row[1];
        metaProcedures.Add(metaProcedure); // Add before checking in case parent is set.

        if (metaProcedures.Count == pMaxCount) {
          break;
        }
      }
      return metaProcedures;
    }

    protected override IList<string> GetPrimaryKeyColumns(string pSchemaName, string pTableName) {
      // There is no ORDER BY, so column order is whatever the catalog returns.
      string sqlString = String.Format("select COLUMN_NAME  from SYSIBM.SQLPRIMARYKEYS where " +
        " TABLE_SCHEM = '{0}' and TABLE_NAME = '{1}'",
        EscapeLiteral(pSchemaName), EscapeLiteral(pTableName));
      IList rows = AdoHelper.Select(sqlString);
      IList<string> columnNames = new List<string>();
      foreach (Object[] row in rows) {
        columnNames.Add((string)row[0]);
      }
      return columnNames;
    }

    protected override IList<string> GetNonNullableColumns(string pSchemaName, string pTableName) {
      // NULLABLE = 0 selects only columns declared NOT NULL.
      string sqlString = String.Format("select COLUMN_NAME  from SYSIBM.SQLCOLUMNS where " +
        " NULLABLE = 0 and " +
        " TABLE_SCHEM = '{0}' and TABLE_NAME = '{1}'",
        EscapeLiteral(pSchemaName), EscapeLiteral(pTableName));
      IList rows = AdoHelper.Select(sqlString);
      IList<string> columnNames = new List<string>();
      foreach (Object[] row in rows) {
        columnNames.Add((string)row[0]);
      }
      return columnNames;
    }

    /// <summary>  
    /// 
    /// PKTABLE_NAME               PK name of the table from which the primary key was imported.
    /// PKTABLE_SCHEM              PK schema of the table from which the primary key was imported.
    /// PKCOLUMN_NAME              PK column name that corresponds with a foreign key.
    /// FKTABLE_NAME               FK name of the table that references the primary key.
    /// FKTABLE_SCHEM              FK schema of the table that references the primary key.
    /// FKCOLUMN_NAME              FK column name that corresponds with a primary key.  
    /// 
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas(string pSchemaName, string pTableName, EntityMap pEntityMap) {
      // The table may sit on either side, so both its parent and child keys come back. Rows are
      // grouped by key, then sorted by KEY_SEQ.
      string sqlString = String.Format("select FK_NAME, PKTABLE_SCHEM, PKTABLE_NAME, PKCOLUMN_NAME, FKTABLE_SCHEM, " +
        " FKTABLE_NAME, FKCOLUMN_NAME " +
        " from SYSIBM.SQLFOREIGNKEYS where " +
        " (PKTABLE_SCHEM = '{0}' and PKTABLE_NAME = '{1}') " +
        " OR (FKTABLE_SCHEM = '{0}' and FKTABLE_NAME = '{1}') " +
        " ORDER BY FKTABLE_SCHEM, FKTABLE_NAME, FK_NAME, PKTABLE_SCHEM, PKTABLE_NAME, KEY_SEQ",
        EscapeLiteral(pSchemaName), EscapeLiteral(pTableName));
      IList rows = AdoHelper.Select(sqlString);

      IList<FkSchema> fkSchemas = new List<FkSchema>();
      // The entity map limits the results to relations whose two tables are both mapped.
      AddFkSchemas(fkSchemas, rows, pEntityMap);
      return fkSchemas;
    }

    /// <summary>  
    /// 
    /// PKTABLE_NAME               PK name of the table from which the primary key was imported.
    /// PKTABLE_SCHEM              PK schema of the table from which the primary key was imported.
    /// PKCOLUMN_NAME              PK column name that corresponds with a foreign key.
    /// FKTABLE_NAME               FK name of the table that references the primary key.
    /// FKTABLE_SCHEM              FK schema of the table that references the primary key.
    /// FKCOLUMN_NAME              FK column name that corresponds with a primary key.  
    /// 
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas(string pPkSchemaName, string pPkTableName, string pFkSchemaName, string pFkTableName) {
      string sqlString = String.Format("select FK_NAME, PKTABLE_SCHEM, PKTABLE_NAME, PKCOLUMN_NAME, FKTABLE_SCHEM, " +
        " FKTABLE_NAME, FKCOLUMN_NAME " +
        " from SYSIBM.SQLFOREIGNKEYS where " +
        " (PKTABLE_SCHEM = '{0}' and PKTABLE_NAME = '{1}') " +
        " and (FKTABLE_SCHEM = '{2}' and FKTABLE_NAME = '{3}') " +
        " ORDER BY FK_NAME, KEY_SEQ",
        EscapeLiteral(pPkSchemaName), EscapeLiteral(pPkTableName), EscapeLiteral(pFkSchemaName), EscapeLiteral(pFkTableName));
      IList rows = AdoHelper.Select(sqlString);

      List<FkSchema> fkSchemas = new List<FkSchema>();
      // A null map means no filtering, since both tables are named.
      AddFkSchemas(fkSchemas, rows, null);
      return fkSchemas;
    }

    /// <summary>
    /// Consecutive rows are merged into one FkSchema. For example, rows (K1,c1) and (K1,c2) give
    /// one key with two column mappings.
    /// </summary>
    private void AddFkSchemas(IList<FkSchema> pFkSchemas, IList pSchemaRows, EntityMap pEntityMap) {
      FkSchema fkSchema = null;
      foreach (Object[] row in pSchemaRows) {
        string fkName = (string)row[0];
        string pkSchemaName = (string)row[1];  // PKTABLE_SCHEM
        string pkTableName = (string)row[2];   // PKTABLE_NAME
        string pkColumnName = (string)row[3];  // PKCOLUMN_NAME
        string fkSchemaName = (string)row[4];  // FKTABLE_SCHEM
        string fkTableName = (string)row[5];   // FKTABLE_NAME
        string fkColumnName = (string)row[6];  // FKCOLUMN_NAME

        // When an entity map is given, skip relations whose tables are not in it.
        if (pEntityMap != null) {
          // Both ends must be in the map; relations with only one mapped end are dropped.
          if (!pEntityMap.Contains(pkSchemaName, pkTableName)) {
            continue;
          }
          if (!pEntityMap.Contains(fkSchemaName, fkTableName)) {
            continue;
          }
        }

        // Start a new fkSchema when the key name or its tables change.
        if (fkSchema == null || fkName != fkSchema.FkName ||
          pkSchemaName != fkSchema.PkOwnerName ||
          pkTableName != fkSchema.PkTableName ||
          fkSchemaName != fkSchema.FkOwnerName ||
          fkTableName != fkSchema.FkTableName) {
          fkSchema = new FkSchema(fkName, pkSchemaName, pkTableName, fkSchemaName, fkTableName);
          pFkSchemas.Add(fkSchema);
        }

        // Column pairs are added in row order, which is the KEY_SEQ order.
        fkSchema.AddColumnMapping(pkColumnName, fkColumnName);
      }
    }

    private static string EscapeLiteral(string pValue) {
      // Doubling quotes keeps the value inside the SQL literal, so "A'B" becomes "A''B". Null
      // stays null, and String.Format renders it as empty.
      return pValue == null ? null : pValue.Replace("'", "''");
    }
  }
}
