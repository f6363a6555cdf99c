/*
 * Supplies the provider-specific side of AdoHelper: a subclass names an ADO.NET invariant provider
 * name and a parameter prefix and placeholder, and this base class builds connections, adapters,
 * parameters and bracketed identifiers from them. The DbProviderFactory is looked up from
 * DataProvider on first use and cached per instance, and the command builder comes from that same
 * factory. In the base class every parameter overload starts from the parameterless
 * CreateDbParameter defaults, then sends its name through FormatParameterName and its type through
 * MapDbParameterType, so overriding those two hooks changes all of them.
 */
using System;
using System.Data;
using System.Data.Common;

namespace FensaFen.Rdb {
	public abstract class AdoProviderHelper {

    #region Abstract

		/// <summary>
		/// Invariant provider name handed to DbProviderFactories.GetFactory, which throws if no
		/// factory is registered under it.
		/// </summary>
		public abstract String DataProvider { get; }

		public abstract String ParameterPrefix { get; }
		/// <summary>
		/// When non-empty, AdoHelper.GetParameterPlaceholderName returns this text instead of the
		/// formatted parameter name.
		/// </summary>
		public abstract String ParameterPlaceholder { get; }
    
		public abstract DatabaseDriver GetDatabaseDriver(String pConnectionString);

    ///<summary>
    /// This method obtains the parameter information from an ADO.NET stored procedure and populates the 
    /// parameter collection of an ADO.NET command object with the resultant data.
    ///</summary>
    public abstract void DeriveParameters(IDbCommand pCommand);

    /// <summary>
    /// Qualifies a parameter with provider-specific metadata contained in the Schema row.
    /// </summary>
    ///<param name="pParameter"></param>
    ///<param name="pSchemaRow"></param>
    public abstract void QualifyParameter(IDbDataParameter pParameter, DataRow pSchemaRow);

    #endregion

    #region Virtual

    protected AdoProviderHelper() {
    }

    /// <summary>
    /// Both are created on first access and then reused for the life of this instance.
    /// </summary>
    private DbProviderFactory mProviderFactory;
    private DbCommandBuilder mCommandBuilder;

    public virtual DbProviderFactory ProviderFactory {
      get {
        if (mProviderFactory == null) {
          mProviderFactory = DbProviderFactories.GetFactory(DataProvider);
        }
        return mProviderFactory;
      }
    }

    public virtual DbCommandBuilder CommandBuilder {
      get {
        if (mCommandBuilder == null) {
          mCommandBuilder = ProviderFactory.CreateCommandBuilder();
        }
        return mCommandBuilder;
      }
    }

    public virtual string LikePercent { get { return "%"; } }
    public virtual string LikeUnderscore { get { return "_"; } }

    public virtual DbConnection CreateConnection() {
      return ProviderFactory.CreateConnection();
    }

    public virtual DbDataAdapter CreateDbDataAdapter() {
      return ProviderFactory.CreateDataAdapter();
    }

    /// <summary>
    /// Identity by default; an override can substitute a type the provider supports.
    /// </summary>
    public virtual DbType MapDbParameterType(DbType pDbType) {
      return pDbType;
    }

    /// <summary>
    /// Shared starting point for the other overloads: input direction, no source column, current
    /// row version, not nullable.
    /// </summary>
    public virtual DbParameter CreateDbParameter() {
      DbParameter param = ProviderFactory.CreateParameter();

      param.Direction = ParameterDirection.Input;
      param.SourceColumn = string.Empty;
      param.SourceVersion = DataRowVersion.Current;
      param.IsNullable = false;

      return param;
    }

    public virtual DbParameter CreateDbParameter(string pName, DbType pDbType) {
      DbParameter param = CreateDbParameter();

      param.ParameterName = FormatParameterName(pName);
      param.DbType = MapDbParameterType(pDbType);

      return param;
    }

    /// <summary>
    /// Copies the listed properties from a parameter of any provider onto a new one from this
    /// factory, re-prefixing the name and re-mapping the type.
    /// </summary>
    public virtual DbParameter CreateDbParameter(IDbDataParameter pParameter) {
      DbParameter param = CreateDbParameter();

      param.ParameterName = FormatParameterName(pParameter.ParameterName);
      param.IsNullable = pParameter.IsNullable;
      param.DbType = MapDbParameterType(pParameter.DbType);
      param.Direction = pParameter.Direction;
      param.Size = pParameter.Size;
      param.SourceColumn = pParameter.SourceColumn;
      param.SourceVersion = pParameter.SourceVersion;
      param.Value = pParameter.Value;

      return param;
    }

    public virtual DbParameter CreateDbParameter(DataColumn pColumn, string pSourceColumnName, string pParameterName) {
      DbParameter param = CreateDbParameter();

      // Only null falls back to the column name; an empty string is kept, and FormatParameterName
      // returns it unchanged.
      string lParamName = pParameterName == null ? pColumn.ColumnName : pParameterName;
      
      param.ParameterName = FormatParameterName(lParamName);
      param.DbType = MapDbParameterType(AdoHelper.GetDbType(pColumn.DataType));
      param.SourceColumn = pSourceColumnName;
      param.SourceVersion = DataRowVersion.Current;

      return param;
    }

    public virtual string FormatParameterName(string pParameterName) {
			if (string.IsNullOrEmpty(pParameterName)) return pParameterName;
      if (string.IsNullOrEmpty(this.ParameterPrefix) || pParameterName.StartsWith(this.ParameterPrefix)) return pParameterName;
      else return this.ParameterPrefix + pParameterName;
    }

    public virtual string UnformatParameterName(string pParameterName) {
			if (string.IsNullOrEmpty(pParameterName)) return pParameterName;
      if (!string.IsNullOrEmpty(this.ParameterPrefix) && pParameterName.StartsWith(this.ParameterPrefix)) {
        return pParameterName.Substring(this.ParameterPrefix.Length);
      } else {
        return pParameterName;
      }
    }

    /// <summary>
    /// "[" must be replaced first, or the brackets added for the other characters would be escaped
    /// again; for example "a_b%" becomes "a[_]b[%]".
    /// </summary>
    public virtual string EscapeLike(string pValue) {
      return
        pValue
          .Replace("[", "[[]")
          .Replace("%", "[%]")
          .Replace("*", "[*]")
          .Replace("_", "[_]");
    }

    public virtual string IdentifierPrefix { get { return "\""; } }
    public virtual string FormatIdentifier(string pIdentifier) {
      return "[" + pIdentifier + "]";
    }

    /// <summary>
    /// A null or empty first part is dropped: ("", "Orders") gives "[Orders]", ("dbo", "Orders")
    /// gives "[dbo].[Orders]".
    /// </summary>
    public virtual string FormatIdentifier(string pIdentifier1, string pIdentifier2) {
      if(pIdentifier1 == null || pIdentifier1.Length == 0) return FormatIdentifier(pIdentifier2);
      else return FormatIdentifier(pIdentifier1) + "." + FormatIdentifier(pIdentifier2);
    }

    /// <summary>
    /// The last two parts go to the two-part overload, so an empty middle part is dropped too:
    /// ("db", "", "t") gives "[db].[t]".
    /// </summary>
    public virtual string FormatIdentifier(string pIdentifier1, string pIdentifier2, string pIdentifier3) {
      if (pIdentifier1 == null || pIdentifier1.Length == 0) return FormatIdentifier(pIdentifier2, pIdentifier3);
      else return FormatIdentifier(pIdentifier1) + "." + FormatIdentifier(pIdentifier2, pIdentifier3);
    }
    #endregion

  }
}
