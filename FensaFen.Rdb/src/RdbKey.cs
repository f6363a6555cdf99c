/*
 * Describes one database connection setting (name, provider, connection string, probe assemblies,
 * tag, product and options) and turns it into a DatabaseDriver as soon as it is constructed. Keys
 * come either from a FensaFenConfig entry or from explicit arguments, and both paths fill the
 * key's fields before calling InitializeDatabaseDriver, because that method reads them to choose
 * an AdoProviderHelper. The driver and the AdoHelper are rebuilt lazily by their properties
 * whenever their fields are null.
 */
using System;
using System.Collections.Generic;
using FensaFen.Util;

namespace FensaFen.Rdb {
  [Serializable()]
  public class RdbKey: IDataSourceKey {
    [NonSerialized()]
    private AdoHelper mAdoHelper;

    /// <summary>
    /// Built by InitializeDatabaseDriver at construction; the DatabaseDriver property rebuilds it
    /// when it is null.
    /// </summary>
    private DatabaseDriver mDatabaseDriver;

    private string mName;

    /// <summary>
    /// Overwritten at the end of InitializeDatabaseDriver with the chosen helper's provider name;
    /// e.g. RdbKey("a", conn) and RdbKey("a", "system.data.sqlclient", conn) both end with
    /// "System.Data.SqlClient" when SQL Server is chosen, and then compare equal.
    /// </summary>
    private string mDataProvider = String.Empty;

    public string Name
      { get { return mName == null ? string.Empty : mName; } }

    public string DataProvider
      { get { return mDataProvider; } }

    private string mConnectionString = String.Empty;

    public string ConnectionString
      { get { return mConnectionString == null ? string.Empty : mConnectionString; } }

    private List<string> mProbeAssemblyNames = new List<string>();

    /// <summary>
    /// Each call returns a fresh array, so callers cannot change the key's list; Options works the
    /// same way.
    /// </summary>
    public string[] ProbeAssemblyNames { get { return mProbeAssemblyNames.ToArray(); } }

    private string mTag = String.Empty;

    public string Tag
      { get { return mTag == null ? string.Empty : mTag; } }

    private DatabaseProduct mDatabaseProduct;

    private List<string> mOptions = new List<string>();

    private bool mUseIdentityProc;

    public string[] Options { get { return mOptions.ToArray(); } }

    public bool UseSqlIdentityProc { get { return mUseIdentityProc; } }

    public AdoHelper AdoHelper {
      get {
        // Attempt to recreate the AdoHelper if it was lost due to serialization
        if (mAdoHelper == null)
          mAdoHelper = new AdoHelper(this);
        return mAdoHelper;
      }
    }

    public DatabaseDriver DatabaseDriver {
      get {
        // Attempt to reinitialize the native driver if it was lost due to serialization
        if (mDatabaseDriver == null)
          InitializeDatabaseDriver();
        return mDatabaseDriver;
      }
    }

    /// <summary>
    /// Goes through the DatabaseDriver property, so it also triggers the lazy rebuild.
    /// </summary>
    public AdoProviderHelper ProviderHelper { get { return this.DatabaseDriver.ProviderHelper; } }

    /// <summary>
    /// Returns null when the configuration lookup yields nothing; otherwise it returns a new key,
    /// which builds its own driver.
    /// </summary>
    public static RdbKey LocateRdbKey(string pKeyName) {
      // Try to find a match for the RdbKey in the FensaFenConfig by the name of the RdbKey
      FensaFenConfig.XmlRdbKey foundKey = FensaFenConfig.Instance.RdbKeys[pKeyName];

      // No match found 
      if (foundKey == null) return null;

      // Found a native FensaFen XmlRdbKey 
      return new RdbKey(foundKey);
    }

    public RdbKey(FensaFenConfig.XmlRdbKey pXmlRdbKey) {
      mName = pXmlRdbKey.Name;
      mDataProvider = pXmlRdbKey.DataProvider;
      mConnectionString = pXmlRdbKey.Connection;
      mProbeAssemblyNames.AddRange(pXmlRdbKey.ProbeAssemblyNames);
      mDatabaseProduct = pXmlRdbKey.DatabaseProduct;
      mOptions.AddRange(pXmlRdbKey.Options);
      // Runs before InitializeDatabaseDriver, and that call comes last because it reads the
      // provider, connection string, probe assemblies and product set above.
      SetOptionProperties();
      mTag = pXmlRdbKey.Tag;
      InitializeDatabaseDriver();
    }

    public RdbKey(string pName, string pConnectionString)
      : this(pName, null, pConnectionString, null, null, DatabaseProduct.Unknown, null) { }

    public RdbKey(string pName, string pDataProvider, string pConnectionString)
      : this(pName, pDataProvider, pConnectionString, null, null, DatabaseProduct.Unknown, null) { }

    public RdbKey(string pName, string pDataProvider, string pConnectionString,
        IEnumerable<string> pProbeAssemblyNames, string pTag)
      : this(pName, pDataProvider, pConnectionString, pProbeAssemblyNames, pTag,
        DatabaseProduct.Unknown, null) { }

    public RdbKey(string pName, string pDataProvider, string pConnectionString,
        IEnumerable<string> pProbeAssemblyNames, string pTag, DatabaseProduct pDatabaseProduct)
      : this(pName, pDataProvider, pConnectionString, pProbeAssemblyNames, pTag,
        pDatabaseProduct, null) { }

    public RdbKey(string pName, string pDataProvider, string pConnectionString,
        IEnumerable<string> pProbeAssemblyNames, string pTag, DatabaseProduct pDatabaseProduct,
        IEnumerable<string> pOptions) {
      mName = pName;
      mDataProvider = pDataProvider;
      mConnectionString = pConnectionString;
      if (pProbeAssemblyNames != null) mProbeAssemblyNames.AddRange(pProbeAssemblyNames);
      mTag = pTag;
      mDatabaseProduct = pDatabaseProduct;
      if (pOptions != null) mOptions.AddRange(pOptions);
      SetOptionProperties();
      InitializeDatabaseDriver();
    }

    private void SetOptionProperties() {
      // Each option is lowercased with the current culture, so "UseSqlIdentityProc" and
      // "usesqlidentityproc" both turn the flag on.
      mUseIdentityProc = mOptions.Exists(delegate(string option) {
        return option.ToLower() == "usesqlidentityproc";
      });
    }

    /// <summary>
    /// Delegates to AdoHelper, creating it first if needed.
    /// </summary>
    public bool CheckConnection() { return this.AdoHelper.CheckConnection(); }

    /// <summary>
    /// Equality uses only name, provider, connection string and tag, compared ordinally and
    /// case-sensitively; keys that differ only in probe assemblies, options or product are equal.
    /// </summary>
    public override bool Equals(object pObject) {
      RdbKey rdbKey = pObject as RdbKey;

      if (rdbKey == null) return false;
      if (!rdbKey.Name.Equals(Name)) return false;
      if (!rdbKey.DataProvider.Equals(DataProvider)) return false;
      if (!rdbKey.ConnectionString.Equals(ConnectionString)) return false;
      if (!rdbKey.Tag.Equals(Tag)) return false;

      return true;
    }

    public override int GetHashCode() {
      // XOR of the same four values that Equals compares keeps equal keys on equal hashes; the
      // null-guarded getters for name, connection string and tag keep their fields from throwing
      // when null.
      return (Name.GetHashCode() ^ DataProvider.GetHashCode() ^ ConnectionString.GetHashCode() ^
              Tag.GetHashCode());
    }

    private void InitializeDatabaseDriver() {
      AdoProviderHelper providerHelper;

      // A helper type found in the probe assemblies takes priority over the provider name; the
      // name-based guess below runs only when none is returned.
      Type adoProviderHelperType = ReflectionFns.GetTypeImplementing(typeof(AdoProviderHelper),
                                        this.ProbeAssemblyNames, Cardinality.One, true);

      if (adoProviderHelperType == null) {
        // If not found directly, now try to guess which AdoProviderHelper
        if (String.Equals(mDataProvider, "System.Data.OleDb", StringComparison.InvariantCultureIgnoreCase)) {
          providerHelper = new OleDbProviderHelper();
        } else if (String.Equals(mDataProvider, "System.Data.SqlClient", StringComparison.InvariantCultureIgnoreCase)) {
          providerHelper = new SqlServerProviderHelper();
        } else if (String.Equals(mDataProvider, "System.Data.OracleClient", StringComparison.InvariantCultureIgnoreCase)) {
          providerHelper = new OracleProviderHelper();
        } else if (String.Equals(mDataProvider, "Oracle.DataAccess.Client", StringComparison.InvariantCultureIgnoreCase)) {
          providerHelper = new OracleNativeClientProviderHelper();
        } else if (String.Equals(mDataProvider, "System.Data.SqlServerCe", StringComparison.InvariantCultureIgnoreCase)) {
          providerHelper = new SqlServerCeProviderHelper();
        } else if (OleDbProviderHelper.IsValidConnectionString(ConnectionString)) {
          providerHelper = new OleDbProviderHelper();
        } else {
          // defaults to SqlServer
          providerHelper = new SqlServerProviderHelper();
        }
      } else {
        // Activator.CreateInstance needs the found type to have a public parameterless
        // constructor.
        providerHelper = (AdoProviderHelper)Activator.CreateInstance(adoProviderHelperType);
        if (providerHelper == null)
          throw new ArgumentException("Unable to create AdoProviderHelper of type: " + adoProviderHelperType);
      }

      // Prepare the DatabaseDriver
      mDatabaseDriver = providerHelper.GetDatabaseDriver(ConnectionString);

      // If not provided from the RDBKey, use the explicitly set DatabaseProduct
      if (mDatabaseDriver.DatabaseProduct == DatabaseProduct.Unknown && mDatabaseProduct != DatabaseProduct.Unknown) {
        // The key's product fills in only when the helper reports Unknown; the Oracle, SQL Server
        // and SQL Server CE helpers here set a product of their own, so for them the key's product
        // is not used.
        mDatabaseDriver.DatabaseProduct = mDatabaseProduct;
      }

      // Update the get accessor for DataSource Provider
      mDataProvider = providerHelper.DataProvider;
    }
  }
}
