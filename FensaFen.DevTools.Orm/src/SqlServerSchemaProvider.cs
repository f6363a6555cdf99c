/*
 * SQL Server schema provider. It lists tables, views and procedures from sysobjects joined to
 * sysusers, and reads primary and foreign keys from the INFORMATION_SCHEMA views. Every query goes
 * through AdoHelper.Select, and result rows are read as object arrays by column position. Foreign
 * key queries append a filter and an ORDER BY to one shared SELECT, then AddFkSchemas folds
 * adjacent rows of one constraint into a single FkSchema.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using FensaFen.Rdb;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  public class SqlServerSchemaProvider : DbSchemaProvider {

    public SqlServerSchemaProvider(AdoHelper pHelper)
      : base(pHelper) {
    }

    /// <summary>
    /// Yields one row per key column. Each foreign key column is paired with the referenced column
    /// at the same ordinal position. Appended text must begin with AND, because the last join
    /// condition ends the string. AddFkSchemas reads the seven columns by index 0 to 6, so their
    /// order must not change.
    /// </summary>
    string FkSchemaSelect = @" SELECT Refs.CONSTRAINT_NAME,
         PkSchemaName=PkColumns.TABLE_SCHEMA,
         PkTableName=PkColumns.TABLE_NAME,
         PkColumnName=PkColumns.COLUMN_NAME,
        FKSchemaName=FkColumns.TABLE_SCHEMA,
        FkTableName=FkColumns.TABLE_NAME,
        FkColumnName=FkColumns.COLUMN_NAME
  FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS AS Refs
    JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS PkColumns
      ON  Refs.UNIQUE_CONSTRAINT_NAME = PkColumns.CONSTRAINT_NAME
      AND Refs.UNIQUE_CONSTRAINT_SCHEMA = PkColumns.CONSTRAINT_SCHEMA
    JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS FkColumns
      ON  Refs.CONSTRAINT_NAME = FkColumns.CONSTRAINT_NAME
      AND Refs.CONSTRAINT_SCHEMA = FkColumns.CONSTRAINT_SCHEMA
      AND PkColumns.ORDINAL_POSITION = FkColumns.ORDINAL_POSITION
";

    /// <summary>
    /// Compared with List.Contains, which matches case-sensitively.
    /// </summary>
    static List<string> msSysOwners = new List<string>(new[] { "sys", "INFORMATION_SCHEMA" });

    public static bool IsSysObject(string pSchema) {
      return msSysOwners.Contains(pSchema);
    }

    /// <summary>
    /// Doubles single quotes so a name stays inside its quoted SQL literal; for example, O'Brien
    /// becomes O''Brien. Null stays null, and string.Format then inserts an empty string for it.
    /// </summary>
    private static string EscapeLiteral(string pValue) {
      return pValue == null ? null : pValue.Replace("'", "''");
    }

    /// <summary>
    /// Returns user tables (U) and views (V) ordered by owner, then name. The xtype value is
    /// fixed-width and comes back padded, for example "U ", so it is trimmed before the comparison.
    /// </summary>
    public override FensaFen.Util.BindableList<MetaTable> GetMetaTables(string pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      IList lSchemaRows = AdoHelper.Select(
          @"select sysusers.name, sysobjects.name, sysobjects.xtype 
            from sysusers, sysobjects
            where sysobjects.xtype in ('U','V')
              and sysobjects.status > 0
              and sysobjects.uid = sysusers.uid 
          order by sysusers.name, sysobjects.name"
      );

      var lMetaTables = new FensaFen.Util.BindableList<MetaTable>();
      foreach (object[] lSchemaRow in lSchemaRows) {
        var lMetaTable = new MetaTable();
        lMetaTable.Owner = (string) lSchemaRow[0];
        lMetaTable.SqlTableName = (string) lSchemaRow[1];
        string lTypeName = ((string) lSchemaRow[2]).Trim();
        lMetaTable.SourceType = lTypeName == "U" ? EntitySourceType.Table : EntitySourceType.View;
        lMetaTables.Add(lMetaTable);
      }
      return lMetaTables;
    }

    /// <summary>
    /// Each row with type 'P' gives one MetaProcedure holding only the owner and the procedure
    /// name.
    /// </summary>
    public override FensaFen.Util.BindableList<MetaProcedure> GetMetaProcedures(string pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      IList lSchemaRows = AdoHelper.Select(
        @"select sysusers.name, sysobjects.name, sysobjects.xtype 
          from sysusers, sysobjects
          where sysobjects.type in ('P')
            and sysobjects.status > 0
            and sysobjects.uid = sysusers.uid 
        order by sysusers.name, sysobjects.name"
      );

      var lMetaProcedures = new FensaFen.Util.BindableList<MetaProcedure>();
      foreach (object[] lSchemaRow in lSchemaRows) {
        var lMetaProcedure = new MetaProcedure();
        lMetaProcedure.Owner = (string) lSchemaRow[0];
        lMetaProcedure.SqlProcedureName = (string) lSchemaRow[1];
        lMetaProcedures.Add(lMetaProcedure);
      }
      return lMetaProcedures;
    }

    /// <summary>
    /// Returns the key column names, taken from row index 3, in ordinal order. The list is empty
    /// when the table has no primary key.
    /// </summary>
    protected override IList<string> GetPrimaryKeyColumns(string pSchemaName, string pTableName) {
      string lPkCmd = string.Format(
@"SELECT COLS.CONSTRAINT_NAME, COLS.TABLE_SCHEMA, COLS.TABLE_NAME, COLS.COLUMN_NAME, COLS.ORDINAL_POSITION
  FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS COLS
   INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS CONS ON COLS.CONSTRAINT_NAME = CONS.CONSTRAINT_NAME
WHERE CONS.CONSTRAINT_TYPE = 'PRIMARY KEY'
   AND COLS.TABLE_SCHEMA='{0}' AND COLS.TABLE_NAME = '{1}'
ORDER BY COLS.CONSTRAINT_NAME, COLS.ORDINAL_POSITION"
        , EscapeLiteral(pSchemaName), EscapeLiteral(pTableName));

      IList lPkSchema = AdoHelper.Select(lPkCmd);
      IList<string> lColumnNames = new List<string>();
      foreach (object[] lRow in lPkSchema) {
        lColumnNames.Add((string) lRow[3]);
      }
      return lColumnNames;
    }

    /// <summary>
    /// Matches constraints where the table is either the referenced side or the referencing side.
    /// Ordering by constraint and then ordinal keeps each key's rows adjacent, and AddFkSchemas
    /// relies on that.
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas(string pSchemaName, string pTableName, EntityMap pEntityMap) {
      string lFkCmd = string.Format(
            FkSchemaSelect + @" AND ((PkColumns.TABLE_SCHEMA = '{0}' AND PkColumns.TABLE_NAME = '{1}')
    OR (FkColumns.TABLE_SCHEMA = '{0}' AND FkColumns.TABLE_NAME = '{1}'))
  ORDER BY Refs.CONSTRAINT_SCHEMA, Refs.CONSTRAINT_NAME, FkColumns.ORDINAL_POSITION ", EscapeLiteral(pSchemaName), EscapeLiteral(pTableName));
      IList lSchemaRows = AdoHelper.Select(lFkCmd);
      List<FkSchema> lFkSchemas = new List<FkSchema>();
      AddFkSchemas(lFkSchemas, lSchemaRows, pEntityMap);
      return lFkSchemas;
    }

    /// <summary>
    /// Matches rows whose parent side is the first table or whose child side is the second. Passing
    /// a null map keeps every returned row.
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas(string pPkSchemaName, string pPkTableName, string pFkSchemaName, string pFkTableName) {
      string lFkCmd = string.Format(
            FkSchemaSelect + @" AND ((PkColumns.TABLE_SCHEMA = '{0}' AND PkColumns.TABLE_NAME = '{1}')
    OR (FkColumns.TABLE_SCHEMA = '{2}' AND FkColumns.TABLE_NAME = '{3}'))
  ORDER BY Refs.CONSTRAINT_SCHEMA, Refs.CONSTRAINT_NAME, FkColumns.ORDINAL_POSITION ",
            EscapeLiteral(pPkSchemaName), EscapeLiteral(pPkTableName), EscapeLiteral(pFkSchemaName), EscapeLiteral(pFkTableName));
      IList lSchemaRows = AdoHelper.Select(lFkCmd);
      List<FkSchema> lFkSchemas = new List<FkSchema>();
      AddFkSchemas(lFkSchemas, lSchemaRows, null);
      return lFkSchemas;
    }

    /// <summary>
    /// When a map is given, rows with either table unmapped are dropped. A new FkSchema starts
    /// whenever the constraint name or any owner or table differs from the previous kept row;
    /// otherwise the column pair is added to the current one. For example, two FK_A rows,
    /// Id→OrderId and Rev→OrderRev, give one schema with two mappings.
    /// </summary>
    private void AddFkSchemas(IList pFkSchemas, IList pSchemaRows, EntityMap pEntityMap) {
      FkSchema lFkSchema = null;
      foreach (object[] lRow in pSchemaRows) {
        var lFkName = (string) lRow[0];
        var lPkSchemaName = (string) lRow[1];
        var lPkTableName = (string) lRow[2];
        var lPkColumnName = (string) lRow[3];
        var lFkSchemaName = (string) lRow[4];
        var lFkTableName = (string) lRow[5];
        var lFkColumnName = (string) lRow[6];
        {
          if (pEntityMap == null || pEntityMap.Contains(lPkSchemaName, lPkTableName)) {
            if (pEntityMap == null || pEntityMap.Contains(lFkSchemaName, lFkTableName)) {
              if (lFkSchema == null ||
                lFkName != lFkSchema.FkName ||
                lPkSchemaName != lFkSchema.PkOwnerName ||
                lPkTableName != lFkSchema.PkTableName ||
                lFkSchemaName != lFkSchema.FkOwnerName ||
                lFkTableName != lFkSchema.FkTableName
              ) {
                lFkSchema = new FkSchema(lFkName, lPkSchemaName, lPkTableName, lFkSchemaName, lFkTableName);
                pFkSchemas.Add(lFkSchema);
              }
              lFkSchema.AddColumnMapping(lPkColumnName, lFkColumnName);
            }
          }
        }
      }
    }
  }
}
