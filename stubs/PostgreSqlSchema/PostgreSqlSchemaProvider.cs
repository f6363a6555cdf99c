// Stand-in: replaces the Object Mapper's SQL Server schema provider (sysobjects and INFORMATION_SCHEMA on SQL
// Server), which needs a SQL Server that cannot be had here. Modelled on the mapper's SqlServerCeSchemaProvider:
// the same INFORMATION_SCHEMA reads, with PostgreSQL's table types, schemas as owners, constraints joined on
// name and schema, foreign-key columns paired by POSITION_IN_UNIQUE_CONSTRAINT, and values as parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using FensaFen.DevTools.Orm;
using FensaFen.Rdb;
using FensaFen.Util;

namespace PostgreSqlProvider {
  /// <summary>
  /// Schema provider for PostgreSQL: tables, views and functions of a schema, primary keys,
  /// nullability and foreign keys from information_schema.
  /// </summary>
  public class PostgreSqlSchemaProvider : DbSchemaProvider {

    public PostgreSqlSchemaProvider(AdoHelper pHelper)
      : base(pHelper) {
    }

    private static bool IsSysSchema(string pSchema) {
      return pSchema == "pg_catalog" || pSchema == "information_schema" || pSchema.StartsWith("pg_toast");
    }

    public override BindableList<MetaTable> GetMetaTables(string pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      IList rows = Select(
        @"SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES
          WHERE TABLE_TYPE IN ('BASE TABLE', 'VIEW') AND (@schema = '' OR TABLE_SCHEMA = @schema)
          ORDER BY TABLE_SCHEMA, TABLE_NAME", "schema", pSchemaName ?? string.Empty);
      BindableList<MetaTable> result = new BindableList<MetaTable>();
      foreach (object[] row in rows) {
        if (!pIncludeSystemObjects && IsSysSchema((string)row[0])) continue;
        MetaTable metaTable = new MetaTable();
        metaTable.Owner = (string)row[0];
        metaTable.SqlTableName = (string)row[1];
        metaTable.SourceType = (string)row[2] == "VIEW" ? EntitySourceType.View : EntitySourceType.Table;
        result.Add(metaTable);
        if (result.Count == pMaxCount) break;
      }
      return result;
    }

    public override BindableList<MetaProcedure> GetMetaProcedures(string pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      IList rows = Select(
        @"SELECT ROUTINE_SCHEMA, ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES
          WHERE (@schema = '' OR ROUTINE_SCHEMA = @schema) ORDER BY ROUTINE_SCHEMA, ROUTINE_NAME",
        "schema", pSchemaName ?? string.Empty);
      BindableList<MetaProcedure> result = new BindableList<MetaProcedure>();
      foreach (object[] row in rows) {
        if (!pIncludeSystemObjects && IsSysSchema((string)row[0])) continue;
        MetaProcedure metaProcedure = new MetaProcedure();
        metaProcedure.Owner = (string)row[0];
        metaProcedure.SqlProcedureName = (string)row[1];
        result.Add(metaProcedure);
        if (result.Count == pMaxCount) break;
      }
      return result;
    }

    protected override IList<string> GetPrimaryKeyColumns(string pSchemaName, string pTableName) {
      IList rows = Select(
        @"SELECT COLS.COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE COLS
          JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS CONS
            ON COLS.CONSTRAINT_NAME = CONS.CONSTRAINT_NAME AND COLS.CONSTRAINT_SCHEMA = CONS.CONSTRAINT_SCHEMA
            AND COLS.TABLE_NAME = CONS.TABLE_NAME
          WHERE CONS.CONSTRAINT_TYPE = 'PRIMARY KEY' AND COLS.TABLE_NAME = @table AND (@schema = '' OR COLS.TABLE_SCHEMA = @schema)
          ORDER BY COLS.ORDINAL_POSITION", "schema", pSchemaName ?? string.Empty, "table", pTableName);
      List<string> result = new List<string>();
      foreach (object[] row in rows) result.Add((string)row[0]);
      return result;
    }

    protected override IList<string> GetNonNullableColumns(string pSchemaName, string pTableName) {
      IList rows = Select(
        @"SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
          WHERE IS_NULLABLE = 'NO' AND TABLE_NAME = @table AND (@schema = '' OR TABLE_SCHEMA = @schema)",
        "schema", pSchemaName ?? string.Empty, "table", pTableName);
      List<string> result = new List<string>();
      foreach (object[] row in rows) result.Add((string)row[0]);
      return result;
    }

    protected override IList<FkSchema> GetFkSchemas(string pSchemaName, string pTableName, EntityMap pEntityMap) {
      List<FkSchema> fkSchemas = new List<FkSchema>();
      // Keys where this table is either the referenced or the referencing table.
      AddFkSchemas(fkSchemas, GetFkCatalog(pSchemaName, pTableName, pSchemaName, pTableName, false), pEntityMap);
      return fkSchemas;
    }

    protected override IList<FkSchema> GetFkSchemas(string pPkSchemaName, string pPkTableName, string pFkSchemaName, string pFkTableName) {
      List<FkSchema> fkSchemas = new List<FkSchema>();
      AddFkSchemas(fkSchemas, GetFkCatalog(pPkSchemaName, pPkTableName, pFkSchemaName, pFkTableName, true), null);
      return fkSchemas;
    }

    /// <summary>
    /// One row per column pair: 0 constraint name, 1-3 PK schema, table and column, 4-6 the FK
    /// side. pBoth asks for keys from the PK table to the FK table; otherwise either side matches.
    /// </summary>
    private IList GetFkCatalog(string pPkSchema, string pPkTable, string pFkSchema, string pFkTable, bool pBoth) {
      return Select(
        @"SELECT REFS.CONSTRAINT_NAME, PK.TABLE_SCHEMA, PK.TABLE_NAME, PK.COLUMN_NAME,
                 FK.TABLE_SCHEMA, FK.TABLE_NAME, FK.COLUMN_NAME
          FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS REFS
          JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE FK
            ON REFS.CONSTRAINT_NAME = FK.CONSTRAINT_NAME AND REFS.CONSTRAINT_SCHEMA = FK.CONSTRAINT_SCHEMA
          JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE PK
            ON REFS.UNIQUE_CONSTRAINT_NAME = PK.CONSTRAINT_NAME AND REFS.UNIQUE_CONSTRAINT_SCHEMA = PK.CONSTRAINT_SCHEMA
            AND PK.ORDINAL_POSITION = FK.POSITION_IN_UNIQUE_CONSTRAINT
          WHERE (@both = 1 AND PK.TABLE_NAME = @pktable AND (@pkschema = '' OR PK.TABLE_SCHEMA = @pkschema)
                   AND FK.TABLE_NAME = @fktable AND (@fkschema = '' OR FK.TABLE_SCHEMA = @fkschema))
             OR (@both = 0 AND ((PK.TABLE_NAME = @pktable AND (@pkschema = '' OR PK.TABLE_SCHEMA = @pkschema))
                   OR (FK.TABLE_NAME = @fktable AND (@fkschema = '' OR FK.TABLE_SCHEMA = @fkschema))))
          ORDER BY REFS.CONSTRAINT_SCHEMA, REFS.CONSTRAINT_NAME, FK.ORDINAL_POSITION",
        "both", pBoth ? 1 : 0, "pkschema", pPkSchema ?? string.Empty, "pktable", pPkTable,
        "fkschema", pFkSchema ?? string.Empty, "fktable", pFkTable);
    }

    /// <summary>Groups adjacent rows of one constraint into one FkSchema.</summary>
    private static void AddFkSchemas(IList pFkSchemas, IList pSchemaRows, EntityMap pEntityMap) {
      FkSchema fkSchema = null;
      foreach (object[] row in pSchemaRows) {
        string fkName = (string)row[0], pkOwner = (string)row[1], pkTable = (string)row[2], pkCol = (string)row[3];
        string fkOwner = (string)row[4], fkTable = (string)row[5], fkCol = (string)row[6];
        if (pEntityMap != null && !(pEntityMap.Contains(pkOwner, pkTable) && pEntityMap.Contains(fkOwner, fkTable))) continue;
        if (fkSchema == null || fkName != fkSchema.FkName || pkOwner != fkSchema.PkOwnerName || pkTable != fkSchema.PkTableName
            || fkOwner != fkSchema.FkOwnerName || fkTable != fkSchema.FkTableName) {
          fkSchema = new FkSchema(fkName, pkOwner, pkTable, fkOwner, fkTable);
          pFkSchemas.Add(fkSchema);
        }
        fkSchema.AddColumnMapping(pkCol, fkCol);
      }
    }

    /// <summary>Runs a query whose values are given as name/value pairs of parameters.</summary>
    private IList Select(string pSql, params object[] pNamesAndValues) {
      List<IDbDataParameter> parameters = new List<IDbDataParameter>();
      for (int i = 0; i < pNamesAndValues.Length; i += 2) {
        object value = pNamesAndValues[i + 1];
        IDbDataParameter parameter = AdoHelper.CreateDbParameter(AdoHelper.FormatParameterName((string)pNamesAndValues[i]),
          value is int ? DbType.Int32 : DbType.String);
        parameter.Value = value;
        parameters.Add(parameter);
      }
      return AdoHelper.Select(new ParameterizedSql(pSql, parameters));
    }
  }
}
