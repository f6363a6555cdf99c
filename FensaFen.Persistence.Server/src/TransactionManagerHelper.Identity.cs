namespace FensaFen.Persistence.Server
{
    #region Using directives

    using System.Data.Common;
    using FensaFen.Persistence.Rdb;
    using FensaFen.Rdb;

    #endregion Using directives

    /// <summary>
    /// The identity-table half of <see cref="TransactionManagerHelper"/>: inserts into SQL Server tables
    /// whose primary key is an identity column.
    /// </summary>
    public partial class TransactionManagerHelper
    {
        /// <summary>
        /// Saves a table through the identity procedure: the adapter inserts the added rows into a
        /// temp copy of the table, and <see cref="SaveTableWithSqlProcPart2"/> then has the procedure
        /// move them into the table, which assigns the identities.
        /// </summary>
        private void SaveTableWithSqlProc (RdbKey pKey, EntityTable pTable, bool pExcludeFromRefetch)
        {
            DbConnection conn = GetConnection(pKey);
            using (DbCommand cmd = conn.CreateCommand())
            {
                if (mUseExplicitTrx)
                {
                    cmd.Transaction = GetTransaction(conn);
                }
                string fullTableName = new RdbQuerySqlFormatter(pKey.AdoHelper, mGarvinexSession).QualifyTableName(pTable);
                SqlServerIdentityGeneratorProc.CreateTempTable(fullTableName, cmd);
            }
            SaveTable(pTable, false, SaveTableWithSqlProcPart2, pExcludeFromRefetch);
        }

        /// <summary>
        /// Saves a table whose added rows already carry their real identity values: the inserts run
        /// with IDENTITY_INSERT on for the table.
        /// </summary>
        private void SaveTableWithSetIdentity (RdbKey pKey, EntityTable pTable, bool pExcludeFromRefetch)
        {
            DbConnection conn = GetConnection(pKey);
            string fullTableName = new RdbQuerySqlFormatter(pKey.AdoHelper, mGarvinexSession).QualifyTableName(pTable);
            SetIdentityInsert(conn, fullTableName, "on");
            try
            {
                SaveTable(pTable, false, null, pExcludeFromRefetch);
            }
            finally
            {
                SetIdentityInsert(conn, fullTableName, "off");
            }
        }

        private void SetIdentityInsert (DbConnection pConnection, string pTableName, string pOnOff)
        {
            using (DbCommand cmd = pConnection.CreateCommand())
            {
                if (mUseExplicitTrx)
                {
                    cmd.Transaction = GetTransaction(pConnection);
                }
                cmd.CommandText = "set identity_insert " + pTableName + " " + pOnOff;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
