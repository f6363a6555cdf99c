using System;
using System.Data;
using System.Reflection;
using System.Data.SqlClient;
using System.Data.Common;

using FensaFen.Util;

using log4net;
using System.Security;

namespace FensaFen.Rdb {
  /// <summary>
  /// The <see cref="AdoProviderHelper" /> for the native ADO.NET provider for Oracle.
  /// </summary>
  /// <remarks>
  /// Contains helper methods for managing .NET connections, commands, and parameters that are used 
  /// with the native ADO.NET Provider for Oracle.
  /// </remarks>
  public class OracleNativeClientProviderHelper : AdoProviderHelper {
    public const string DataProviderName = "Oracle.DataAccess.Client";
    private static string mOracleAssemblyName;
    private static string mOracleAssemblyVersion;
    private static string mOracleAssemblyCulture;
    private static string mOracleAssemblyPublicKeyToken;
    private static Assembly mOracleAssembly;
    private static MethodInfo mDeriveParametersMethodInfo;
    private static Type mOracleParameterType;

    #region Static Properties

    /// <summary>
    /// The unqualified assembly name for the main Oracle DLL
    /// </summary>
    /// <remarks>
    /// Default value is Oracle.DataAccess.  In general, you will only need to modify this property
    /// in the event that the name of the Oracle native assembly changes in a future release.
    /// </remarks>
    public static string OracleAssemblyName {
      get {
        // Setting this property to null brings back the default on the next read.
        if (mOracleAssemblyName == null) { mOracleAssemblyName = "Oracle.DataAccess"; }
        return mOracleAssemblyName;
      }
      set { mOracleAssemblyName = value; }
    }

    /// <summary>
    /// The Version portion of the qualified name for the main Oracle DLL
    /// </summary>
    public static string OracleAssemblyVersion {
      get { return mOracleAssemblyVersion; }
      set { mOracleAssemblyVersion = value; }
    }

    /// <summary>
    /// The Culture portion of the qualified name for the main Oracle DLL
    /// </summary>
    public static string OracleAssemblyCulture {
      get { return mOracleAssemblyCulture; }
      set { mOracleAssemblyCulture = value; }
    }

    /// <summary>
    /// The PublicKeyToken portion of the qualified name for the main Oracle DLL
    /// </summary>
    public static string OracleAssemblyPublicKeyToken {
      get { return mOracleAssemblyPublicKeyToken; }
      set { mOracleAssemblyPublicKeyToken = value; }
    }

    /// <summary>
    /// Null parts are omitted, so the result can be a partial name, for example "Oracle.DataAccess,
    /// Version=2.0, Culture=neutral", which Assembly.Load then resolves.
    /// </summary>
    public static string OracleAssemblyDisplayName {
      get {
        var displayName = OracleAssemblyName;
        if (OracleAssemblyVersion != null)           {
          displayName = displayName + ", Version=" + OracleAssemblyVersion;
        }
        if (OracleAssemblyCulture != null)           {
          displayName = displayName + ", Culture=" + OracleAssemblyCulture;
        }
        if (OracleAssemblyPublicKeyToken != null)           {
          displayName = displayName + ", PublicKeyToken=" + OracleAssemblyPublicKeyToken;
        }
        return displayName;
      }
    }

    /// <summary>
    /// Gets or sets the <see cref="Assembly" /> for the native ADO.NET provider for Oracle.
    /// </summary>
    /// <remarks>
    /// This is useful for applications that don't install the native Oracle client in the GAC.
    /// It is also useful if you have installed multiple versions of the native Oracle client and
    /// do not wish to use the one that Oracle registers by default.
    /// </remarks>
    public static Assembly OracleAssembly {
      get {
        // A cached or explicitly set assembly is returned without loading. A failed load caches
        // nothing, so the next access tries again.
        if (mOracleAssembly != null)  { return mOracleAssembly; }
        try         {
          mOracleAssembly = Assembly.Load(OracleAssemblyDisplayName);
        }
        catch (Exception e) {
          var errorMsg = "Unable to load Oracle native client assembly: " + OracleAssemblyDisplayName;
          Log.Error(errorMsg, e);
          throw new FensaFenException(errorMsg, e); 
        }
        return mOracleAssembly;
      }
      set { mOracleAssembly = value; }
    }
    /// <summary>
    /// Gets the <see cref="MethodInfo" /> for the Oracle CommandBuilder.DeriveParameters method.
    /// </summary>
    /// <remarks>Needed for reflection based approach based on IDataParameterInformation.</remarks>
    private static MethodInfo DeriveParametersMethodInfo {
      get {
        if (mDeriveParametersMethodInfo != null) { return mDeriveParametersMethodInfo; }
        // Uses the first type in the assembly that derives from DbCommandBuilder. When no such
        // type or public static DeriveParameters exists, this returns null, and because null is
        // not cached the scan repeats on the next access.
        foreach (Type t in OracleAssembly.GetTypes()) {
          if (t.IsSubclassOf(typeof(DbCommandBuilder)) && !t.IsInterface) {
            mDeriveParametersMethodInfo = t.GetMethod("DeriveParameters", BindingFlags.Public | BindingFlags.Static);
            break;
          }
        }
        return mDeriveParametersMethodInfo;
      }
    }
    /// <summary>
    /// Gets the <see cref="Type" /> for OracleParameter.
    /// </summary>
    /// <remarks>Needed for reflection based approach based on IDataParameterInformation.</remarks>
    private static Type OracleParameterType {
      get {
        if (mOracleParameterType != null) { return mOracleParameterType; }
        foreach (Type t in OracleAssembly.GetTypes()) {
          // Matches on the simple type name only, and the first match wins.
          if (t.Name == "OracleParameter") {
            mOracleParameterType = t;
            break;
          }
        }
        return mOracleParameterType;
      }
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the .NET data provider.
    /// </summary>	
    public override string DataProvider {
      get {
        return DataProviderName;
      }
    }

    /// <summary>
    /// Gets the character common to all parameter names.
    /// </summary>
    /// <remarks>For the native Oracle client, the parameter prefix is &quot;:&quot;.</remarks>
    public override string ParameterPrefix {
      get { return ":"; }
    }

    /// <summary>
    /// Gets the character(s) common to all parameters that is used to identify 
    /// a parameter placeholder in a SQL statement.
    /// </summary>
    /// <remarks>
    /// For the native Oracle client, the parameter placeholder is empty.
    /// </remarks>
    public override string ParameterPlaceholder {
      get { return ""; }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Construct an OracleNativeClientProviderHelper instance and read the Oracle assembly information from the registered data provider factories.
    /// </summary>
    public OracleNativeClientProviderHelper() {
      // Only the first registered factory row whose invariant name matches, ignoring case, is
      // used. When none matches, every setting stays as it was.
      DataTable dataTable = DbProviderFactories.GetFactoryClasses();

      foreach (DataRow r in dataTable.Rows) {
        var invariantName = r["InvariantName"].ToString();
        if (String.Equals(OracleNativeClientProviderHelper.DataProviderName, invariantName, StringComparison.InvariantCultureIgnoreCase)) {
          var name = r["AssemblyQualifiedName"].ToString();
          // Splitting into at most three pieces keeps the version, culture and key settings
          // together in the third piece, so their own commas are not split here.
          var parts = name.Split(new char[]{','}, 3); // TypeName, AssemblyName, Version=0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef
          // A short entry stops the scan and leaves the existing or default settings as they are.
          if (parts.Length < 2) { break; }
          // Each field is checked directly rather than through its property, because the
          // OracleAssemblyName getter never returns null. Values assigned through the setters
          // before construction are never overwritten by the factory table.
          if (mOracleAssemblyName == null) { OracleAssemblyName = parts[1].Trim(); };
          if (parts.Length < 3) { break; }
          var asmValues = parts[2].Trim();
          if (mOracleAssemblyVersion == null) { OracleAssemblyVersion = GetAssemblyInfoString(asmValues,"Version="); }
          if (mOracleAssemblyCulture == null) { OracleAssemblyCulture = GetAssemblyInfoString(asmValues,"Culture="); }
          if (mOracleAssemblyPublicKeyToken == null) { OracleAssemblyPublicKeyToken = GetAssemblyInfoString(asmValues,"PublicKeyToken="); }
          var msg = "Using Oracle native client Name: " + OracleNativeClientProviderHelper.OracleAssemblyDisplayName;
          Log.Error(msg);
          break;
        }
      }
    }

    /// <summary>
    /// Returns the text after the key, up to the next comma and trimmed. For example, "Version=2.0,
    /// Culture=neutral" with key "Culture=" gives "neutral". When the key is absent it returns
    /// null, and that part is then left out of the display name.
    /// </summary>
    private string GetAssemblyInfoString(string source, string key) {
      int index = source.IndexOf(key);
      if (index < 0) { return null; }
      var values = source.Substring(index + key.Length).Split(new char[] { ',' }, 2);
      if (values.Length < 1) { return null; }
      return values[0].Trim();
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Creates a <see cref="DatabaseDriver"/> for this native provider.
    /// </summary>
    public override DatabaseDriver GetDatabaseDriver(String pConnectionString) {
      // The authorization check runs before any driver is built.
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.ThirdPartyDatabases);
      return new DatabaseDriver(this, DataProvider.ToString(),
        pConnectionString, DatabaseProduct.OracleADO, DatabaseVendor.Oracle,
        string.Empty,
        DatabaseVendor.Oracle, DatabaseDriverType.Native, String.Empty);
    }

    /// <summary>
    /// Called to support any command builder object to derive parameters for a stored procedure and fill 
    /// the DbParameterCollection of a DbCommand object with parameter information.
    /// Uses reflection to get around the fact that we don't have typed command builders.
    /// </summary>
    public override void DeriveParameters(IDbCommand pCommand) {
      // Invokes Oracle.DataAccess.Client.OracleCommandBuilder.DeriveParameters((OracleCommand)pCommmand)
      // Can't do this directly because that assembly is optional and may be absent.
      DeriveParametersMethodInfo.Invoke(null, new object[] { pCommand });
    }

    /// <summary>
    /// Override. Map a DbType into the ADO.Net data type used by this provider.
    /// </summary>
    /// <param name="pDbType">The input data type.</param>
    /// <returns><see cref="DbType"/></returns>
    /// <remarks>Maps Boolean input type to DbType.Decimal.</remarks>
    public override DbType MapDbParameterType(DbType pDbType) {
      // Boolean values are passed as decimals, and every other type is passed through unchanged.
      return pDbType == DbType.Boolean ? DbType.Decimal : pDbType;
    }

    /// <summary>
    /// Returns a <code>DbParameter</code> that represents the data as a ADO.Net data type.
    /// </summary>
    /// <param name="pParameter">The source.</param>
    /// <returns><see cref="DbParameter"/></returns>
    public override DbParameter CreateDbParameter(IDbDataParameter pParameter) {
      var newParameter = base.CreateDbParameter();
      // The name is reformatted for this provider, so callers can pass names with or without the
      // prefix.
      newParameter.ParameterName = this.FormatParameterName(pParameter.ParameterName);
      newParameter.IsNullable = pParameter.IsNullable;
      newParameter.DbType = this.MapDbParameterType(pParameter.DbType);
      newParameter.Direction = pParameter.Direction;
      newParameter.SourceColumn = pParameter.SourceColumn;
      newParameter.SourceVersion = pParameter.SourceVersion;
      // Size is not copied here. For Oracle parameters it is assigned later in QualifyParameter
      // from the schema row.
      newParameter.Value = pParameter.Value;
      return newParameter;
    }

    /// <summary>
    /// Complete and validate the parameters super class.
    /// The size of an Oracle parameter is set here as this is the only point
    /// where the schema row is available. Since we can't cast to native type,
    /// we test for the parameter type and perform the assignment directly.
    /// </summary>
    /// <param name="pParameter"></param>
    /// <param name="pSchemaRow"></param>
    public override void QualifyParameter(IDbDataParameter pParameter, DataRow pSchemaRow) {
      var oracleParameterType = OracleParameterType;
      // Parameters that are not of the Oracle parameter type, or calls made when that type cannot
      // be found, are left unchanged.
      if (pParameter != null && oracleParameterType != null && oracleParameterType.IsInstanceOfType(pParameter)) {
        // The ColumnSize value must be a boxed int. Any other boxed type, including DBNull, makes
        // this cast throw.
        pParameter.Size = (int)pSchemaRow["ColumnSize"];   
      }
    }

    #endregion

    #region private fields

    private static ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    #endregion
  }

}
