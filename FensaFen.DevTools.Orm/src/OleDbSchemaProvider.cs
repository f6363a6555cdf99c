using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using FensaFen.Rdb;
using FensaFen.Util;
using System.Collections;

namespace FensaFen.DevTools.Orm
{
    /// <summary>
    /// This class represents schema operations for provider that natively
    /// support OleDbSchemaGuids
    /// </summary>
    public class OleDbSchemaProvider : DbSchemaProvider
    {
        #region Private Fields

        private string mIdentifierPrefix;
        private string mIdentifierSuffix;

        #endregion

        #region Ctor

        /// <summary>
        /// Public constructor that sets up the connection.
        /// </summary>
        /// <param name="pAdoHelper"></param>
        public OleDbSchemaProvider(AdoHelper pAdoHelper)
            : base(pAdoHelper)
        {
            // Runs in the constructor, so identifier formatting is ready before any query; it may
            // open the connection.
            GetProviderLiterals();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets a <see cref="BindableList{T}"/>
        /// of <see cref="MetaTable"/>
        /// instances that represent the tables and views in 
        /// a database.
        /// </summary>
        /// <param name="pSchemaName">The name of an appropriate schema
        /// in the database. If null, then the default schema will be used
        /// when connected to the database.</param>
        /// <param name="pMaxCount">Max number of objects to return.</param>
        /// <param name="pIncludeSystemObjects">Include system objects.</param>
        /// <returns><see cref="BindableList{T}"/> of
        /// <see cref="MetaTable"/> objects that represent
        /// the tables and views in the database.</returns>
        public override BindableList<MetaTable> GetMetaTables(
            string pSchemaName, int pMaxCount, bool pIncludeSystemObjects)
        {
            using (ConnectionHelper ch = new ConnectionHelper(Connection))
            {
                // The cast yields null for non-OleDb connections, and then the schema calls throw.
                OleDbConnection conn = Connection as OleDbConnection;
                BindableList<MetaTable> metaTables = new BindableList<MetaTable>();

                // Clean the schema name up.
                pSchemaName = ((pSchemaName == null) || (pSchemaName.Length == 0)) ? null : pSchemaName;

                // Get the tables in the database.
                DataTable dt = conn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Tables, new object[] { null, pSchemaName, null, "TABLE" });
                // Tables are added before views and system objects, so pMaxCount truncation drops
                // the later categories first. Once the count is reached, AddMetaTables returns
                // immediately.
                AddMetaTables(metaTables, dt, EntitySourceType.Table, pMaxCount, pIncludeSystemObjects);

                // Get the views in the database.
                dt = conn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Tables, new object[] { null, pSchemaName, null, "VIEW" });
                AddMetaTables(metaTables, dt, EntitySourceType.View, pMaxCount, pIncludeSystemObjects);

                // Get the system tables in the database.
                if (pIncludeSystemObjects)
                {
                    dt = conn.GetOleDbSchemaTable(
                        OleDbSchemaGuid.Tables, new object[] { null, pSchemaName, null, "SYSTEM TABLE" });
                    AddMetaTables(metaTables, dt, EntitySourceType.Table, pMaxCount, pIncludeSystemObjects);

                    // Get the system views in the database.
                    dt = conn.GetOleDbSchemaTable(
                        OleDbSchemaGuid.Tables, new object[] { null, pSchemaName, null, "SYSTEM VIEW" });
                    AddMetaTables(metaTables, dt, EntitySourceType.View, pMaxCount, pIncludeSystemObjects);
                }

                return metaTables;
            }
        }

        /// <summary>
        /// Gets a <see cref="BindableList{T}"/>
        /// of <see cref="MetaProcedure"/>
        /// instances that represent the procedures in 
        /// a database.
        /// </summary>
        /// <param name="pSchemaName">The name of an appropriate schema
        /// in the database. If null, then the default schema will be used
        /// when connected to the database.</param>
        /// <param name="pMaxCount">Max number of objects to return.</param>
        /// <param name="pIncludeSystemObjects">Include system objects.</param>
        /// <returns><see cref="BindableList{T}"/> of
        /// <see cref="MetaProcedure"/> objects that represent
        /// the procedures in the database.</returns>
        public override BindableList<MetaProcedure> GetMetaProcedures(
            string pSchemaName, int pMaxCount, bool pIncludeSystemObjects)
        {
            using (ConnectionHelper ch = new ConnectionHelper(Connection))
            {
                OleDbConnection conn = Connection as OleDbConnection;
                BindableList<MetaProcedure> metaProcedures = new BindableList<MetaProcedure>();

                // Clean the schema name up.
                pSchemaName = ((pSchemaName == null) || (pSchemaName.Length == 0)) ? null : pSchemaName;

                // Get the procedures in the database.
                DataTable dt = conn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Procedures, new object[] { null, pSchemaName, null, null });

                if (dt != null)
                {
                    // Add all the procedures.
                    foreach (DataRow dr in dt.Rows)
                    {
                        MetaProcedure meta = new MetaProcedure();
                        // ToString turns a DBNull schema into an empty owner, while the name cast
                        // throws on DBNull.
                        string owner = dr["PROCEDURE_SCHEMA"].ToString();
                        string procname = (string)dr["PROCEDURE_NAME"];

                        // Skip the system sprocs 
                        if (pIncludeSystemObjects ||
                            !IsSysObject(owner))
                        {
                            // Remove the procedure group ";#"
                            int semiSep = procname.IndexOf(";");

                            // Skip stored procs beginning with dt_
                            if (!procname.StartsWith("dt_"))
                            {
                                if (semiSep >= 0)
                                {
                                    procname = procname.Substring(0, semiSep);
                                }

                                meta.Owner = owner;
                                meta.SqlProcedureName = procname;
                                metaProcedures.Add(meta);

                                // Add up to max count, then exit loop
                                if (metaProcedures.Count == pMaxCount)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                return metaProcedures;
            }
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// Gets the primary key columns in a database.
        /// </summary>
        /// <param name="pSchemaName">The name of an appropriate schema
        /// in the database. If null, then the default schema will be used
        /// when connected to the database.</param>
        /// <param name="pTableName">Table name (unqualified).</param>
        /// <returns>List of primary key column names for the specified table.</returns>
        protected override IList<string> GetPrimaryKeyColumns(string pSchemaName, string pTableName)
        {
            IList<string> primaryKeyCols = new List<string>();

            // Clean the schema name up.
            pSchemaName = ((pSchemaName == null) || (pSchemaName.Length == 0)) ? null : pSchemaName;

            using (ConnectionHelper ch = new ConnectionHelper(Connection))
            {
                // Restrictions are catalog, schema and table. Columns are returned in whatever
                // order the provider gives them.
                foreach (DataRow dr in (Connection as OleDbConnection).GetOleDbSchemaTable(
                    OleDbSchemaGuid.Primary_Keys, new object[] { null, pSchemaName, pTableName }).Rows)
                {
                    primaryKeyCols.Add((string)dr["COLUMN_NAME"]);
                }
                return primaryKeyCols;
            }
        }

        /// <summary>
        /// Gets FK schemas.
        /// </summary>
        /// <param name="pSchemaName">The name of an appropriate schema
        /// in the database. If null, then the default schema will be used
        /// when connected to the database.</param>
        /// <param name="pTableName">Table name (unqualified).</param>
        /// <param name="pEntityMap">Entity map. Used to filter tables.</param>
        /// <returns>FK Schemas for table.</returns>
        protected override IList<FkSchema> GetFkSchemas(
            string pSchemaName, string pTableName, EntityMap pEntityMap)
        {
            DataTable fkSchemaTable;
            List<FkSchema> fkSchemas = new List<FkSchema>();

            // Clean the schema name up.
            pSchemaName = ((pSchemaName == null) || (pSchemaName.Length == 0))
                              ? null
                              : pSchemaName;

            using (ConnectionHelper ch = new ConnectionHelper(Connection))
            {
                OleDbConnection conn =
                    Connection as OleDbConnection;

                // First pass: keys whose primary-key side is this table, which covers self-joins.
                fkSchemaTable = conn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Foreign_Keys,
                    new object[] { null, pSchemaName, pTableName, null, null, null });
                        //0          1            2         3,   4,   5
                AddFkSchemas(fkSchemas, fkSchemaTable, pEntityMap, false);

                // Second pass: keys whose foreign-key side is this table. Self-joins are excluded
                // because the first pass already returned them.
                fkSchemaTable = conn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Foreign_Keys,
                    new object[] { null, null, null, null, pSchemaName, pTableName });
                AddFkSchemas(fkSchemas, fkSchemaTable, pEntityMap, true);
            }
            return fkSchemas;
        }

        /// <summary>
        /// Gets FK schemas by Primary Key Table and Foreign Key Table.
        /// </summary>
        /// <param name="pPkSchemaName">The name of an appropriate schema
        /// in the database. If null, then the default schema will be used
        /// when connected to the database.</param>
        /// <param name="pPkTableName">PK table name.</param>
        /// <param name="pFkSchemaName">The name of an appropriate schema
        /// in the database. If null, then the default schema will be used
        /// when connected to the database.</param>
        /// <param name="pFkTableName">FK table name.</param>
        /// <returns>FK Schemas for related tables.</returns>
        protected override IList<FkSchema> GetFkSchemas(string pPkSchemaName, string pPkTableName, 
            string pFkSchemaName, string pFkTableName)
        {
            DataTable fkSchemaTable;
            List<FkSchema> fkSchemas = new List<FkSchema>();

            // Clean the schema name up.
            pPkSchemaName = ((pPkSchemaName == null) || (pPkSchemaName.Length == 0))
                              ? null
                              : pPkSchemaName;

            pFkSchemaName = ((pFkSchemaName == null) || (pFkSchemaName.Length == 0))
                              ? null
                              : pFkSchemaName;
            // Any provider failure yields an empty or partial list instead of an exception.
            try
            {
                using (ConnectionHelper ch = new ConnectionHelper(Connection))
                {
                    fkSchemaTable = (Connection as OleDbConnection).GetOleDbSchemaTable(
                        OleDbSchemaGuid.Foreign_Keys,
                        new object[] { null, pPkSchemaName, pPkTableName, null, pFkSchemaName, pFkTableName });
                    //0          1            2             3     4     5
                    AddFkSchemas(fkSchemas, fkSchemaTable, null, false);
                }
            }
            catch
            {
            }
            return fkSchemas;
        }

        #endregion

        #region Private Methods

        private void AddMetaTables(
            IList pMetaTables, DataTable pInfoTable,
            EntitySourceType pSourceType, int pMaxCount, bool pIncludeSystemObjects)
        {
            // Already have enough MetaTables in list
            if (pMetaTables.Count >= pMaxCount)
            {
                return;
            }

            if (pInfoTable != null)
            {
                foreach (DataRow dr in pInfoTable.Rows)
                {
                    MetaTable meta = new MetaTable();
                    string owner = dr["TABLE_SCHEMA"].ToString();
                    // Throw out sys tables
                    if (pIncludeSystemObjects ||
                        !IsSysObject(owner))
                    {
                        meta.Owner = owner;
                        meta.SqlTableName = (string)dr["TABLE_NAME"];
                        meta.SourceType = pSourceType;
                        pMetaTables.Add(meta);

                        // Add up to max count, then exit loop
                        if (pMetaTables.Count >= pMaxCount)
                        {
                            break;
                        }
                    }
                }
            }
        }

        private bool IsSysObject(string pSchema)
        {
            if (AdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.Oracle)
            {
                return OracleSchemaProvider.IsSysObject(pSchema);
            }

            if (AdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.SqlServer)
            {
                return SqlServerSchemaProvider.IsSysObject(pSchema);
            }

            if (AdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.SqlServerCe)
            {
                return SqlServerCeSchemaProvider.IsSysObject(pSchema);
            }

            // Unrecognized products treat no schema as a system schema.
            return false;
        }

        private void AddFkSchemas(IList pFkSchemas, DataTable pFkSchemaTable, EntityMap pEntityMap, bool pExcludeSelfJoin)
        {
            FkSchema fkSchema = null;
            string fkName, pkOwner, pkTableName, fkOwner, fkTableName;

            // Sorting by FK_NAME groups the rows of each multi-column key together. The grouping
            // below only merges consecutive rows, so unsorted input would split one key into
            // several FkSchema entries.
            foreach (DataRow dr in pFkSchemaTable.Select("", "FK_NAME ASC"))
            {
                pkOwner = dr["PK_TABLE_SCHEMA"].ToString();
                pkTableName = (string)dr["PK_TABLE_NAME"];

                if (pEntityMap == null || pEntityMap.Contains(pkOwner, pkTableName))
                {
                    fkOwner = dr["FK_TABLE_SCHEMA"].ToString();
                    fkTableName = (string)dr["FK_TABLE_NAME"];

                    if (pEntityMap == null || pEntityMap.Contains(fkOwner, fkTableName))
                    {
                        if (!(pExcludeSelfJoin && pkOwner == fkOwner && pkTableName == fkTableName))
                        {
                            fkName = (string)dr["FK_NAME"];
                            // A new FkSchema starts whenever the name or either table changes.
                            // Rows with the same constraint name on different tables therefore
                            // stay separate.
                            if (fkSchema == null || fkName != fkSchema.FkName ||
                                pkOwner != fkSchema.PkOwnerName || pkTableName != fkSchema.PkTableName ||
                                fkOwner != fkSchema.FkOwnerName || fkTableName != fkSchema.FkTableName)
                            {
                                fkSchema = new FkSchema(fkName, pkOwner, pkTableName, fkOwner, fkTableName);
                                pFkSchemas.Add(fkSchema);
                            }

                            string pkColName = (string)dr["PK_COLUMN_NAME"];
                            string fkColName = (string)dr["FK_COLUMN_NAME"];

                            // Each row adds one column pair to the current key; composite keys
                            // accumulate in row order within the sort.
                            fkSchema.AddColumnMapping(pkColName, fkColName);
                        }
                    }
                }
            }
        }

        #region Identifiers

        /// <summary>
        /// Formats an identifier with owner to be safe by surrounding it with quotes --
        /// e.g. "INV"."OrderDetails" for a SQL Server approved query.
        /// </summary>
        /// <param name="pIdentifier1">Object owner.</param>
        /// <param name="pIdentifier2">Object name.</param>
        /// <returns></returns>
        protected override string FormatIdentifier(string pIdentifier1, string pIdentifier2)
        {
            // Known products use the provider helper's quoting; only unknown ones use the literal
            // read from OLE DB.
            if (AdoHelper.DatabaseDriver.DatabaseProduct != DatabaseProduct.Unknown)
            {
                return AdoHelper.ProviderHelper.FormatIdentifier(pIdentifier1, pIdentifier2);
            }
            else
            {
                // A null or empty owner produces a single quoted name with no leading dot.
                if (pIdentifier1 == null || pIdentifier1.Length == 0)
                {
                    return FormatOneIdentifier(pIdentifier2);
                }
                else
                {
                    return FormatOneIdentifier(pIdentifier1) + "." + FormatOneIdentifier(pIdentifier2);
                }
            }
        }

        /// <summary>
        /// Formats an identifier without owner to be safe by surrounding it 
        /// with quotes -- e.g. "OrderDetails" for a SQL Server approved query.
        /// </summary>
        /// <param name="pIdentifier">Object name.</param>
        /// <returns></returns>
        protected override string FormatIdentifier(string pIdentifier)
        {
            if (AdoHelper.DatabaseDriver.DatabaseProduct != DatabaseProduct.Unknown)
            {
                return AdoHelper.ProviderHelper.FormatIdentifier(pIdentifier);
            }
            else
            {
                return FormatOneIdentifier(pIdentifier);
            }
        }

        private string FormatOneIdentifier(string pIdentifier)
        {
            // The prefix opens and the suffix closes the identifier.
            return mIdentifierPrefix + pIdentifier + mIdentifierSuffix;
        }

        private void GetProviderLiterals()
        {
            // Starts from the provider helper's default, so the value stays defined even when the
            // schema query fails or returns no single row.
            mIdentifierPrefix = AdoHelper.ProviderHelper.IdentifierPrefix;

            // Find out the literal values used for delimiting objects at runtime.
            if (AdoHelper.DatabaseDriver.DatabaseProduct == DatabaseProduct.Unknown)
            {
                try
                {
                    using (ConnectionHelper ch = new ConnectionHelper(Connection))
                    {
                        DataTable literals = (Connection as OleDbConnection).GetOleDbSchemaTable(
                            OleDbSchemaGuid.DbInfoLiterals, new object[0]);
                        DataRow[] lits = literals.Select("LiteralName='Quote_Prefix'");

                        // Only an unambiguous single Quote_Prefix literal replaces the default.
                        if (lits.Length == 1)
                        {
                            mIdentifierPrefix = lits[0]["LiteralValue"].ToString();
                        }

                        lits = literals.Select("LiteralName='Quote_Suffix'");
                        if (lits.Length == 1)
                        {
                            mIdentifierSuffix = lits[0]["LiteralValue"].ToString();
                        }
                    }
                }
                catch // it may not support OleDbSchemaGuids, use defaults
                {
                }
            }
            // Without a single Quote_Suffix literal, the suffix is set equal to the prefix.
            if (mIdentifierSuffix == null)
            {
                mIdentifierSuffix = mIdentifierPrefix;
            }
        }

        #endregion

        #endregion
    }
}
