using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

using FensaFen.Util;

namespace FensaFen.Rdb {
  /// <summary>
  /// Simplifies common ADO.NET task by wrapping several ADO.NET objects and providing a consistent interface.
  /// </summary>
  /// <remarks>
  /// The AdoHelper class wraps the creation and setup of ADO.NET connection, command, data adapter, and parameter objects. 
  /// While it offers some methods that simplify cannonical ADO.NET data retrieval scenarios, these methods do not attempt 
  /// to hide the complexties of ADO.NET programming. It also offers several utility functions that deal solely with 
  /// the creation and setup of ADO.NET objects. The AdoHelper class is not thread safe.
  /// </remarks>	
  public class AdoHelper {

    /// <summary>
    /// Taken from the key once at construction. All connection, adapter and parameter creation
    /// below goes through this helper.
    /// </summary>
    private AdoProviderHelper mProviderHelper;
    private RdbKey mRdbKey;

    /// <summary>
    /// Initializes a new instance of the AdoHelper class.
    /// </summary>
    /// <remarks>
    /// The AdoHelper object that is created will be associated with the XmlRdbKey named "Default".
    /// </remarks>
    public AdoHelper()
      : this("Default") {
    }

    /// <summary>
    /// Initializes a new instance of the AdoHelper class, associated with a database named by the value of the pRdbKeyName parameter.
    /// </summary>
    /// <param name="pRdbKeyName">
    /// The name of the database with which the new AdoHelper class instance should associated.
    /// This value must match the RdbKeyname value in the database config file entry for the database.
    /// </param>
    /// <remarks>
    /// If the AdoHelper is to be associated with the "Default" database, there is 
    /// no need to use this constructor overload, since the no-argument constructure does just that.
    /// </remarks>	
    public AdoHelper(string pRdbKeyName) {
      // The key is looked up before the version assertion, so a failed assertion throws even when
      // the key exists.
      mRdbKey = RdbKey.LocateRdbKey(pRdbKeyName);

      FensaFenConfig.AssertNonDefaultVersion();

      // A null lookup result means no key has that name. The message joins the probed paths with
      // blank lines so each path stands out.
      if (mRdbKey == null) {
        throw new FensaFenException(
          "Unable to locate an XmlRdbKey of '{0}' in the '{1}' file on {2} \n\n" +
          " Probing path: \n\n {3} ",
          pRdbKeyName,
          "FensaFen.ibconfig",
          Environment.MachineName,
          CollectionFns.ToString(FensaFenConfig.Instance.TryList, "\n\n")
        );
      }
      mProviderHelper = mRdbKey.ProviderHelper;
    }

    /// <summary>
    /// Initializes a new instance of the AdoHelper class, associating it with the XmlRdbKey passed as a parameter.
    /// </summary>
    /// <param name="pRdbKey">
    /// The XmlRdbKey class instance with which to associated the AdoHelper class instance.
    /// </param>
    public AdoHelper(RdbKey pRdbKey) {
      // There is no null check here. A null key throws a NullReferenceException when
      // ProviderHelper is read.
      mRdbKey = pRdbKey;
      mProviderHelper = mRdbKey.ProviderHelper;
    }

    /// <summary>
    /// Provides access to the RdbKey associated with the database.
    /// </summary>
    /// <value></value>
    public RdbKey RdbKey {
      get { return mRdbKey; }
    }

    /// <summary>
    /// Provides access to the data provider helper object associated with the database.
    /// </summary>
    /// <value></value>
    public AdoProviderHelper ProviderHelper {
      get {
        return mProviderHelper;
      }
    }

    /// <summary>
    /// Identifies the DatabaseDriver associated with the underlying ADO.NET provider.
    /// </summary>
    public DatabaseDriver DatabaseDriver {
      get {
        return RdbKey.DatabaseDriver;
      }
    }

    /// <summary>
    /// Provides access to the connection stirng associated with the database.
    /// </summary>
    /// <value></value>
    public string ConnectionString {
      get {
        // A null key gives an empty string, so CreateDbConnection treats it the same as a missing
        // connection property.
        var key = RdbKey; if (key == null) return string.Empty;
        return key.ConnectionString;
      }
    }

    /// <summary>
    /// Returns a boolean value indicating whether the connection string of the ADO helper is a valid OLEDB connection string.
    /// </summary>
    public bool IsOleDbConnectionString {
      get {
        // This is true whenever "Provider=" appears after the spaces are removed, so it tests the
        // form of the string, not whether it connects.
        return OleDbProviderHelper.IsValidConnectionString(this.ConnectionString);
      }
    }

    /// <summary>
    /// Checks whether the ADO helper is able to open a connection based on information in the configuration file.
    /// </summary>
    /// <returns>True if a valid connection opened successfully; otherwise, false.</returns>
    public bool CheckConnection() {
      // Any exception from creating or opening the connection makes this return false. That
      // includes a missing connection string, because true is passed.
      try {
        // The connection is disposed when the block ends, so opening it here is only a probe.
        using (var connection = CreateDbConnection(true)) {
          return IsValidConnection(connection);
        }
      }
      catch {
        // It didn't connect
        return false;
      }
    }

    /// <summary>
    /// Checks whether a provided IDbConnection is valid by attempting to open the IDbConnection.
    /// </summary>
    /// <param name="pConnection">An IDbConnection to check.</param>
    /// <returns>True if a valid connection opened successfully; otherwise, false.</returns>
    public static bool IsValidConnection(IDbConnection pConnection) {
      try {
        if (pConnection == null) return false;
        // An already open connection is left as it is. The caller keeps ownership and must close
        // it.
        if (pConnection.State != ConnectionState.Open) pConnection.Open();
        return true;
      }
      catch {
        return false;
      }
    }

    /// <summary>
    /// Creates and returns a new generic ADO.NET DbConnection object associated with with this RdbKey.
    /// </summary>
    /// <returns></returns>
    /// <remarks>
    /// ADO Helper pre-configures the new ADO.NET connection object with the connection string that is specified in the configuration file for this RdbKey.
    /// </remarks>
    public DbConnection CreateDbConnection() {
      return CreateDbConnection(true);
    }

    /// <summary>
    /// Creates and returns a new generic ADO.NET connection object.
    /// </summary>
    /// <param name="pErrorIfNull">
    /// Specifies whether to throw an exception if the connetion creation process fails.
    /// </param>
    /// <returns></returns>
    /// <remarks>
    /// ADO Helper pre-configures the new ADO.NET connection object with the connection string that is specified in the configuration file for this RdbKey.
    /// </remarks>
    public DbConnection CreateDbConnection(bool pErrorIfNull) {
      // An empty connection string either throws or returns null, depending on pErrorIfNull.
      if(string.IsNullOrEmpty(ConnectionString)) {
        if (pErrorIfNull) {
          throw new FensaFenException(
            "No 'connection' property specified in the {0} file for XmlRdbKey: {1}",
            "FensaFen.ibconfig", RdbKey.Name);
        } else {
          return null;
        }
      }

        // The provider helper chooses the concrete connection type for the configured provider.
        var conn = ProviderHelper.CreateConnection();
        conn.ConnectionString = ConnectionString;

      if(conn == null & pErrorIfNull) {
        throw new FensaFenException("Unable to connect to database: {0}", RdbKey.Name);
      }
      return conn;
    }

    /// <summary>Obsolete; renamed to CreateDbConnection</summary>
    [Obsolete("Use CreateDbConnection")]
    public DbConnection CreateConnection(bool pErrorIfNull) {
      return CreateDbConnection(pErrorIfNull);
    }

    /// <summary>
    /// Creates a new DbDataAdapter object based on the properties of an existing DbDataAdapter object, including the Select, Insert, Update, and Delete CommandText and Parameters.
    /// </summary>
    /// <param name="pAdapter">An existing ADO.NET DbDataAdapter object.</param>
    /// <returns></returns>
    /// <remarks>
    /// <see cref="http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/frlrfsystemdatasqlclientsqlcommandbuilderclassderiveparameterstopic.asp">ADO.NET Command Builder Derive Parameters </see>
    /// </remarks>
    public static DbDataAdapter CreateDbDataAdapter(IDbDataAdapter pAdapter) {
      // The copy relies on ICloneable, which DbDataAdapter implements and IDbDataAdapter does not.
      if (!(pAdapter is DbDataAdapter))
        throw new ArgumentException("pAdapter must also be a DbDataAdapter", "pAdapter");

      DbDataAdapter adapter = (DbDataAdapter)pAdapter;
      DbDataAdapter newAdapter = (DbDataAdapter)((ICloneable)adapter).Clone();

      // If the clone has no select command, the source commands are copied by reference. Both
      // adapters then share the same command objects.
      if (newAdapter.SelectCommand == null) {
        newAdapter.SelectCommand = adapter.SelectCommand;
        newAdapter.UpdateCommand = adapter.UpdateCommand;
        newAdapter.InsertCommand = ((DbDataAdapter)pAdapter).InsertCommand;
        newAdapter.DeleteCommand = ((DbDataAdapter)pAdapter).DeleteCommand;
      }

      return newAdapter;
    }

    /// <summary>
    /// Creates and returns a new generic ADO.NET DbDataAdapter object.
    /// </summary>
    /// <remarks>
    /// The adapter is created by the data provider helper of this RdbKey.
    /// </remarks>
    public DbDataAdapter CreateDbDataAdapter() {
      return ProviderHelper.CreateDbDataAdapter();
    }

    /// <summary>
    /// Creates and returns a new generic ADO.NET DbDataAdapter object and generic ADO.NET select command object, associated with this RdbKey and with the Sql statement and connection specified as parameters. 
    /// </summary>
    /// <param name="pConnection">The connection to be associated with the select command.</param>
    /// <param name="pSqlSelect">The Sql statement to be associated with the select command.</param>
    /// <returns></returns>
    public DbDataAdapter CreateDbDataAdapter(IDbConnection pConnection, string pSqlSelect) {
      var adapter = CreateDbDataAdapter();
      // CreateDbCommand opens the connection, so the adapter's select command holds an open
      // connection.
      var selectCommand = CreateDbCommand(pConnection);
      selectCommand.CommandText = pSqlSelect;
      adapter.SelectCommand = selectCommand;
      return adapter;
    }

    /// <summary>
    /// Creates and returns a new generic ADO.NET DbDataAdapter object and generic ADO.NET select command object, where the command has the Sql statement and parameters as specified in the pParamSql parameter, and is be associated with the specified connection of the AdoHelper.
    /// </summary>
    /// <param name="pConnection">The connection to be associated with the select command.</param>
    /// <param name="pParamSql">The paramaterized Sql statement to be associated with the select command.</param>
    /// <returns></returns>
    public DbDataAdapter CreateDbDataAdapter(IDbConnection pConnection, ParameterizedSql pParamSql) {
      var adapter = CreateDbDataAdapter();
      var selectCommand = CreateDbCommand(pConnection);
      selectCommand.CommandText = pParamSql.Sql;
      // The parameters are recreated through the provider helper, so their names get this
      // provider's prefix.
      CopyParameters(pParamSql.Parameters, selectCommand.Parameters);
      adapter.SelectCommand = selectCommand;
      return adapter;
    }

    /// <summary>
    /// Creates and returns a new ADO.NET Command object for the connection specified in the parameter,
    /// opening the connection if necessary.
    /// </summary>
    /// <param name="pConnection">The connection to be associated with the Command.</param>
    /// <returns></returns>
    public DbCommand CreateDbCommand(IDbConnection pConnection) {
      // This opens the connection as a side effect. The caller is responsible for closing or
      // disposing it.
      if (pConnection.State != ConnectionState.Open) pConnection.Open();
      var cmd = pConnection.CreateCommand();
      try {
        // A provider whose command does not derive from DbCommand fails here with a library
        // exception instead of the cast error.
        return (DbCommand)cmd;
      }
      catch {
        throw new FensaFenException("Unable to cast a DbCommand object from an IDbCommand for current connection");
      }
    }

    /// <summary>
    /// Creates and returns a new ADO.NET Command object,
    /// where the command has the Sql statement and parameters as specified in the pParamSql parameter, and is be associated 
    /// with the specified connection of the AdoHelper.
    /// </summary>
    /// <param name="pConnection">The connection to be associated with the Command.</param>
    /// <param name="pParamSql">The paramaterized Sql statement to be associated with the select command.</param>
    /// <returns></returns>
    public DbCommand CreateDbCommand(IDbConnection pConnection, ParameterizedSql pParamSql) {
      var cmd = CreateDbCommand(pConnection);
      cmd.CommandText = pParamSql.Sql;
      CopyParameters(pParamSql.Parameters, cmd.Parameters);
      return cmd;
    }

    /// <summary>
    /// Creates and returns a new generic ADO.NET parameter object with no name, Input direction, and no source column set.
    /// </summary>
    /// <returns></returns>
    /// <remarks>By default, the Direction is specified as Input. In order to configure an output parameter, the Direction property must be explicitly set to Output.</remarks>
    public DbParameter CreateDbParameter() {
      return ProviderHelper.CreateDbParameter();
    }

    /// <summary>
    /// Creates and returns a new generic ADO.NET parameter object with the indicated name and DbType.
    /// </summary>
    /// <param name="pName">The parameter name, as it will be used in the Command text.</param>
    /// <param name="pDbType">The DbType of the parameter.</param>
    /// <returns></returns>
    public DbParameter CreateDbParameter(string pName, DbType pDbType) {
      return ProviderHelper.CreateDbParameter(pName, pDbType);
    }

    /// <summary>
    /// Creates and returns a new generic ADO.NET parameter object with the same characteristics as an existing ADO.NET parameter object.
    /// </summary>
    /// <param name="pParameter">The existing ADO.NET parameter object whose characteristics are to be copied to the new object.</param>
    /// <returns></returns>
    public DbParameter CreateDbParameter(IDbDataParameter pParameter) {
      return ProviderHelper.CreateDbParameter(pParameter);
    }

    /// <summary>
    /// Creates and returns a new generic ADO.NET parameter object with the DbType indicated by the specified DataColumn, and with specified SourceColumn name and Parameter name.
    /// </summary>
    /// <param name="pColumn">The DataColumn that indicates the DbType of the parameter.</param>
    /// <param name="pSourceColumnName">The Source Column name, used when mapping the parameter's source and destination.</param>
    /// <param name="pParameterName">The parameter name, as it will be used in the Command Text.
    /// If this param is null, DataColumn name is used</param>
    /// <returns></returns>
    public DbParameter CreateDbParameter(DataColumn pColumn, string pSourceColumnName, string pParameterName) {
      return ProviderHelper.CreateDbParameter(pColumn, pSourceColumnName, pParameterName);
    }

    /// <summary>
    /// Insures that a given a parameter name consists of the proper parameter prefix symbol as defined in the subclass
    /// appropriate for the current data provider connection.
    /// </summary>
    /// <param name="pParameterName">Parameter name with or without property prefix symbol.</param>
    /// <remarks>
    /// If the 'parameter_prefix' is null or an empty string the parameter name
    /// passed to this method is returned unchanged. ALso, the parameter name is
    /// returned unchanged if it already begins with the correct paramter prefix symbol
    /// for the current subclass.
    /// </remarks>
    public string FormatParameterName(string pParameterName) {
      return ProviderHelper.FormatParameterName(pParameterName);
    }

    /// <summary>
    /// Returns the ParameterPlaceholder from the ProviderHelper for use in a CommandText or the FormattedParameterName of
    /// the DbParameter if no ParameterPlaceholder exists.
    /// </summary>
    /// <param name="pParameter">IDbDataParameter to use to create the placeholder.</param>
    /// <returns>Placeholder name to use in the command text.</returns>
    public string GetParameterPlaceholderName(IDbDataParameter pParameter) {
      // Positional providers such as OLE DB use one placeholder ("?") for every parameter, so
      // order matters. Otherwise the prefixed name is used, for example "id" becomes "@id" with an
      // "@" prefix.
      if (string.IsNullOrEmpty(ProviderHelper.ParameterPlaceholder)) {
        return FormatParameterName(pParameter.ParameterName);
      }
      return ProviderHelper.ParameterPlaceholder;
    }

    /// <summary>
    /// Obtains and sets the parameter information for an ADO.NET stored procedure.
    /// </summary>
    /// <param name="pCommand">The ADO.NET command object to which to apply the derived parameter information.</param>
    /// <remarks>
    /// This results in an additional trip to the server to provide the parameters, 
    /// so if your application uses the same parameters repeatedly, we recommend that you explicitly 
    /// accomplish the derivation. The command must be a stored procedure type.
    /// </remarks>
    public void DeriveParameters(IDbCommand pCommand) {
      ProviderHelper.DeriveParameters(pCommand);
    }

    /// <summary>
    /// Copies an ICollection of parameters to an IDataParameterCollection.
    /// </summary>
    /// <param name="pParameters">A ICollection list of RdbParameters.</param>
    /// <param name="pDestParameters">Destinition list of parameters.</param>
    /// <remarks>
    /// <p>
    /// Use this method if the source parameters were not created by this RdbKey. 
    /// The destination collection is cleared and a new parameter is created for each parameter in the supplied ICollection list.
    /// </p>
    /// </remarks>
    public void CopyParameters(ICollection<RdbParameter> pParameters, IDataParameterCollection pDestParameters) {
      // Existing destination parameters are replaced, not merged. The source order is kept, which
      // positional placeholders depend on.
      if (pDestParameters.Count > 0) {
        pDestParameters.Clear();
      }
      foreach (RdbParameter param in pParameters) {
        // Each RdbParameter is copied as an IDbDataParameter, so only the members copied by the
        // provider helper carry over.
        pDestParameters.Add(CreateDbParameter((IDbDataParameter)param));
      }
    }

    /// <summary>
    /// Copies an ICollection of parameters to an IDataParameterCollection.
    /// </summary>
    /// <param name="pParameters">A ICollection list of ADO.NET parameters.</param>
    /// <param name="pDestParameters">Destinition list of parameters.</param>
    /// <remarks>
    /// <p>
    /// Use this method if the source parameters were not created by this RdbKey. 
    /// The destination collection is cleared and a new parameter is created for each parameter in the supplied ICollection list.
    /// </p>
    /// </remarks>
    public void CopyParameters(ICollection<IDbDataParameter> pParameters, IDataParameterCollection pDestParameters) {
      if (pDestParameters.Count > 0) {
        pDestParameters.Clear();
      }
      foreach (IDbDataParameter param in pParameters) {
        pDestParameters.Add(CreateDbParameter(param));
      }
    }

    /// <summary>
    /// Returns the equivalent DbType for a Type value.
    /// </summary>
    /// <param name="pType">Tyep to evaluate.</param>
    /// <returns>DbType.</returns>
    /// <remarks>
    /// The types int, long, short, byte, DateTime, string, decimal, bool, byte[], float, double and Guid map to
    /// their corresponding DbType; all other types map to DbType.Object.
    /// </remarks>
    public static DbType GetDbType(Type pType) {
      // Types must match exactly. Nullable types such as int? and enum types fall through to
      // DbType.Object.
      if (pType == typeof(int)) return DbType.Int32;
      if (pType == typeof(long)) return DbType.Int64;
      if (pType == typeof(short)) return DbType.Int16;
      if (pType == typeof(byte)) return DbType.Byte;
      if (pType == typeof(DateTime)) return DbType.DateTime;
      if (pType == typeof(string)) return DbType.String;
      if (pType == typeof(decimal)) return DbType.Decimal;
      if (pType == typeof(bool)) return DbType.Boolean;
      if (pType == typeof(byte[])) return DbType.Binary;
      if (pType == typeof(float)) return DbType.Single;
      if (pType == typeof(double)) return DbType.Double;
      if (pType == typeof(Guid)) return DbType.Guid;
      return DbType.Object;
    }

    /// <summary>
    /// Appends a where clause to the specified sql query and returns it.
    /// </summary>
    /// <param name="pSqlBase">The sql query to append the where clause to</param>
    /// <param name="pSqlWhere">The where clause to append to the sql query</param>
    /// <returns>A new sql query</returns>
    public static string AddWhereClause(string pSqlBase, string pSqlWhere) {
      // Example: ("select * from t", "where a=1") gives "select * from t where (a=1)". Then adding
      // "b=2" gives "select * from t where (a=1) and (b=2)".
      if(string.IsNullOrEmpty(pSqlWhere)) return pSqlBase;

      string lSqlWhere = pSqlWhere.Trim();

      if(lSqlWhere.Length == 0) return pSqlBase;

      // Strip any leading 'where' from pSqlWhere
      if (lSqlWhere.ToLower().StartsWith("where ")) {
        // 6 is the length of "where ", so only a leading keyword followed by a space is removed.
        lSqlWhere = lSqlWhere.Substring(6).Trim();
      }

      if(lSqlWhere.Length == 0) return pSqlBase;

      // The search is for " where " anywhere in the lowercased base text, including subqueries and
      // literals, and that decides between "and" and "where".
      string lSqlTemp = pSqlBase.ToLower();

      // Ok, we have a legit Where.
      string lAnd = (lSqlTemp.IndexOf(" where ") != -1) ? " and " : " where ";
      // The condition is wrapped in parentheses so that an OR inside it cannot bind with an
      // existing condition.
      return pSqlBase + lAnd + "(" + lSqlWhere +")";
    }

    /// <summary>
    /// This method executes a select command and returns an array of values.
    /// </summary>
    /// <param name="pSqlSelect">The select command to execute.</param>
    /// <returns>An array of objects as IDataReader.GetValues.</returns>
    public IList Select(string pSqlSelect) {
      return Select(new ParameterizedSql(pSqlSelect));
    }

    /// <summary>
    /// This method executes a select command with parameters and returns an array of values.
    /// </summary>
    /// <param name="pParamSql">The select command and parameters to execute.</param>
    /// <returns>An array of objects as IDataReader.GetValues.</returns>
    public IList Select(ParameterizedSql pParamSql) {
      // Each row becomes its own object[] of raw values, so null columns come back as
      // DBNull.Value.
      ArrayList lObjectList = new ArrayList();
      using (DbConnection lConn = CreateDbConnection(true)) {
        using (DbCommand lSelect = CreateDbCommand(lConn, pParamSql)) {
          // All rows are read before the reader, command and connection are disposed. An empty
          // result gives an empty list, not null.
          using (IDataReader lRdr = lSelect.ExecuteReader()) {
            while (lRdr.Read()) {
              object[] lValues = new object[lRdr.FieldCount];
              lRdr.GetValues(lValues);
              lObjectList.Add(lValues);
            }
            return lObjectList;
          }
        }
      }
    }

    /// <summary>
    /// This method executes a select command and returns the first value.
    /// </summary>
    /// <param name="pSqlSelect">The select command to execute.</param>
    /// <returns>An object with the value of the first field of the first result row.</returns>
    public object SelectScalar(string pSqlSelect) {
      return SelectScalar(new ParameterizedSql(pSqlSelect));
    }

    /// <summary>
    /// This method executes a select command with parameters and returns the first value.
    /// </summary>
    /// <param name="pParamSql">The select command and parameters to execute.</param>
    /// <returns>An object with the value of the first field of the first result row.</returns>
    public object SelectScalar(ParameterizedSql pParamSql) {
        using (DbConnection lConn = CreateDbConnection(true)) {
          using (DbCommand lSelect = CreateDbCommand(lConn, pParamSql)) {
            // This returns null when there are no rows and DBNull.Value when the first column is
            // null.
            return lSelect.ExecuteScalar();
          }
        }
    }

    /// <summary>
    /// This method executes a select command and returns the first row.
    /// </summary>
    /// <param name="pSqlSelect">The select command to execute.</param>
    /// <returns>An array of objects as IDataReader.GetValues</returns>
    public object[] SelectFirstRow(string pSqlSelect) {
      return SelectFirstRow(new ParameterizedSql(pSqlSelect));
    }

    /// <summary>
    /// This method executes a select command with parameters and returns the first row.
    /// </summary>
    /// <param name="pParamSql">The select command and parameters to execute.</param>
    /// <returns>An array of objects as IDataReader.GetValues</returns>
    public object[] SelectFirstRow(ParameterizedSql pParamSql) {
      using (DbConnection lConn = CreateDbConnection(true)) {
        using (DbCommand lSelect = CreateDbCommand(lConn, pParamSql)) {
          using (IDataReader lRdr = lSelect.ExecuteReader()) {
            // With no rows the result is null, so callers must check before indexing.
            if (!lRdr.Read()) return null;
            object[] lValues = new object[lRdr.FieldCount];
            lRdr.GetValues(lValues);
            return lValues;
          }
        }
      }
    }

    /// <summary>
    /// This method executes a select command and returns a named table in an existing DataSet.
    /// </summary>
    /// <param name="pDataSet">The DataSet to provide the DataTable.</param>
    /// <param name="pTableName">The name of the DataTable in the DataSet to append the results to.</param>
    /// <param name="pSqlSelect">The select command to execute.</param>
    /// <returns>The requested DataTable from within the specified DataSet.</returns>
    public DataTable SelectIntoDataSet(DataSet pDataSet, string pTableName, string pSqlSelect) {
      return SelectIntoDataSet(pDataSet, pTableName, new ParameterizedSql(pSqlSelect));
    }

      /// <summary>
      /// This method executes a select command with parameters and returns a named table in an existing DataSet.
      /// </summary>
      /// <param name="pDataSet">The DataSet to provide the DataTable.</param>
      /// <param name="pTableName">The name of the DataTable in the DataSet to append the results to.</param>
      /// <param name="pParamSql">The select command and parameters to execute.</param>
      /// <returns>The requested DataTable from within the specified DataSet.</returns>
    public DataTable SelectIntoDataSet(DataSet pDataSet, string pTableName, ParameterizedSql pParamSql) {
      using (DbConnection lConn = CreateDbConnection(true)) {
        // The connection is already open from CreateDbCommand, so Fill leaves it open. The using
        // block disposes it.
        DbDataAdapter lAdapter = CreateDbDataAdapter(lConn, pParamSql);
        lAdapter.Fill(pDataSet, pTableName);
      }
      // The table is looked up by name after filling, so the name passed to Fill decides what is
      // returned.
      return pDataSet.Tables[pTableName];
    }

  }

  public static class AdoHelperExtensions {
    public static AdoHelper ToAdoHelper(this IDataSourceKey key) {
      // This returns null when the key is not an RdbKey.
      return (key as RdbKey)?.AdoHelper;
    }
  }
}
