/*
 * Reads table, primary-key and foreign-key metadata from SQL Server Compact through its
 * INFORMATION_SCHEMA views and turns the rows into MetaTable and FkSchema objects. The schema-name
 * parameters are not used in any query, and owner names are always set to the empty string.
 * Foreign-key lookups share one catalog query, GetFkCatalog, whose rows are sorted so that
 * AddFkSchemas can group the columns of each constraint by comparing each row with the previous
 * one. Table names are placed into SQL text only after EscapeLiteral doubles their quotes.
 */
namespace FensaFen.DevTools.Orm {

  using System;
  using System.Collections;
  using System.Collections.Generic;

  using FensaFen.Rdb;
  using FensaFen.Util;

  internal class SqlServerCeSchemaProvider : DbSchemaProvider {

    public SqlServerCeSchemaProvider(AdoHelper pHelper)
      : base(pHelper) {
    }

    /// <summary>
    /// Always returns false, whatever the argument.
    /// </summary>
    public static bool IsSysObject(string pSchema) {
      return false;
    }

    /// <summary>
    /// Ignores pSchemaName, pMaxCount and pIncludeSystemObjects and returns every row whose
    /// TABLE_TYPE is 'TABLE'. Column 1 of each row is TABLE_NAME, and Owner is left empty.
    /// </summary>
    public override BindableList<MetaTable> GetMetaTables(
        string pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      IList tableRows = AdoHelper.Select(
      @"SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE 
        FROM INFORMATION_SCHEMA.TABLES 
        WHERE TABLE_TYPE = 'TABLE' ");

      BindableList<MetaTable> result = new BindableList<MetaTable>();
      foreach (object[] tableRow in tableRows) {
        MetaTable metaTable = new MetaTable();
        metaTable.Owner = string.Empty;
        metaTable.SqlTableName = (string)tableRow[1];
        metaTable.SourceType = EntitySourceType.Table;
        result.Add(metaTable);
      }
      return result;
    }

    /// <summary>
    /// Always returns an empty list, so no procedures are reported.
    /// </summary>
    public override BindableList<MetaProcedure> GetMetaProcedures(
        string pSchemaName, int pMaxCount, bool pIncludeSystemObjects) {
      return new BindableList<MetaProcedure>();   
    }

    /// <summary>
    /// Filters by table name only; the schema argument is not used. Rows are ordered by constraint
    /// and ordinal position, so column 3 (COLUMN_NAME) comes back in key order.
    /// </summary>
    protected override IList<string> GetPrimaryKeyColumns(string pSchemaName, string pTableName) {
      string sqlText = string.Format(
        @"SELECT COLS.CONSTRAINT_NAME, COLS.TABLE_SCHEMA, COLS.TABLE_NAME, COLS.COLUMN_NAME, COLS.ORDINAL_POSITION 
        FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS COLS 
        INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS CONS ON COLS.CONSTRAINT_NAME = CONS.CONSTRAINT_NAME  
        WHERE CONS.CONSTRAINT_TYPE = 'PRIMARY KEY' AND COLS.TABLE_NAME = '{0}'  
        ORDER BY COLS.CONSTRAINT_NAME, COLS.ORDINAL_POSITION ", EscapeLiteral(pTableName));

      IList pkRows = AdoHelper.Select(sqlText);
      IList<string> result = new List<string>();
      foreach (object[] pkRow in pkRows) {
        result.Add((string)pkRow[3]);
      }

      return result;
    }

    /// <summary>
    /// Passes the same table name as both the PK and FK filter, so every constraint where this
    /// table is on either side is returned; the entity map then keeps only those whose both tables
    /// it contains.
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas(string pSchemaName, string pTableName, EntityMap pEntityMap) {

      List<FkSchema> fkSchemas = new List<FkSchema>();
      AddFkSchemas(fkSchemas, GetFkCatalog(pTableName,pTableName), pEntityMap);
      return fkSchemas;
    }

    /// <summary>
    /// Schema names are ignored. The query keeps rows where the PK table matches pPkTableName or
    /// the FK table matches pFkTableName. A null map means no row is filtered out.
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas(
      string pPkSchemaName, string pPkTableName, 
      string pFkSchemaName, string pFkTableName) {

      List<FkSchema> fkSchemas = new List<FkSchema>();
      AddFkSchemas(fkSchemas, GetFkCatalog(pPkTableName, pFkTableName), null);
      return fkSchemas;
    }

    /// <summary>
    /// The join on equal ORDINAL_POSITION pairs each referenced column with its referencing column.
    /// Ordering by constraint name and then FK ordinal keeps the rows of one constraint adjacent,
    /// which AddFkSchemas depends on.
    /// </summary>
    private IList GetFkCatalog(string pPkTableName, string pFkTableName) {
      string sqlText = string.Format(
        @" SELECT Refs.CONSTRAINT_NAME, 
        PkColumns.TABLE_SCHEMA,  
        PkColumns.TABLE_NAME,  
        PkColumns.COLUMN_NAME, 
       FkColumns.TABLE_SCHEMA,
       FkColumns.TABLE_NAME,
       FkColumns.COLUMN_NAME
      FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS AS Refs 
   JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS PkColumns 
      ON  Refs.UNIQUE_CONSTRAINT_NAME = PkColumns.CONSTRAINT_NAME 
   JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS FkColumns 
      ON  Refs.CONSTRAINT_NAME = FkColumns.CONSTRAINT_NAME 
   AND PkColumns.ORDINAL_POSITION = FkColumns.ORDINAL_POSITION 
   AND (PkColumns.TABLE_NAME = '{0}' OR FkColumns.TABLE_NAME = '{1}')
   ORDER BY Refs.CONSTRAINT_NAME, FkColumns.ORDINAL_POSITION ", EscapeLiteral(pPkTableName), EscapeLiteral(pFkTableName));
      
      return AdoHelper.Select(sqlText);
    }

    /// <summary>
    /// Doubles single quotes so that a name such as O'Neil becomes O''Neil inside the '{0}'
    /// literal. A null input is returned as null, which string.Format inserts as an empty string.
    /// </summary>
    private static string EscapeLiteral(string pValue) {
      return pValue == null ? pValue : pValue.Replace("'", "''");
    }

    /// <summary>
    /// Row columns used: 0 is the constraint name, 2 and 3 are the PK table and column, 5 and 6 are
    /// the FK table and column. A new FkSchema starts whenever the name or a table differs from the
    /// previous row. For example, two consecutive rows of a constraint named FK_A become one
    /// FkSchema with two column mappings.
    /// </summary>
    private void AddFkSchemas(IList pFkSchemas, IList pSchemaRows, EntityMap pEntityMap) {

      FkSchema fkSchema = null;
      string fkName, pkOwner, pkTable, pkCol, fkOwner, fkTable, fkCol;
      foreach(object[] schemaRow in pSchemaRows) {
        fkName = (string)schemaRow[0];
        pkOwner = string.Empty;
        pkTable = (string)schemaRow[2];
        pkCol = (string)schemaRow[3];
        fkOwner = string.Empty;
        fkTable = (string)schemaRow[5];
        fkCol = (string)schemaRow[6];
        if ((pEntityMap == null) ||
          (pEntityMap.Contains(pkOwner, pkTable) && pEntityMap.Contains(fkOwner, fkTable))) {        
            if (fkSchema == null || fkName != fkSchema.FkName || pkOwner != fkSchema.PkOwnerName || pkTable != fkSchema.PkTableName
                || fkOwner != fkSchema.FkOwnerName || fkTable != fkSchema.FkTableName) {
                fkSchema = new FkSchema(fkName, pkOwner, pkTable, fkOwner, fkTable);
                pFkSchemas.Add(fkSchema);
            }
            fkSchema.AddColumnMapping(pkCol, fkCol);
        }
      }
    }


  }

}
