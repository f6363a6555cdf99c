/*
 * Holds descriptive facts about a database target: product, database vendor, driver vendor and
 * type, versions, the provider invariant name and the provider helper that built it.
 * OleDbProviderHelper.GetDatabaseDriver supplies all of them in one constructor call; afterward
 * only ProviderHelper and, within this assembly, DatabaseProduct can change.
 */
using System;
using FensaFen.Util;

namespace FensaFen.Rdb {

  /// <summary>
  /// Represents a data acess driver or provider based on a database product and driver from a third-party vendor.
  /// </summary>
  [Serializable]
  public class DatabaseDriver {

    /// <summary>
    /// Excluded from serialization, so a deserialized instance has a null helper until the
    /// ProviderHelper setter assigns one.
    /// </summary>
    [NonSerialized]
    private AdoProviderHelper mProviderHelper;

    private string mDataProvider;
    private DatabaseProduct mDatabaseProduct;
    private DatabaseVendor mDatabaseVendor;
    private DatabaseVendor mDriverVendor;
    private DatabaseDriverType mDriverType;

    /// <summary>
    /// These empty defaults are replaced by whatever the constructor receives, null included.
    /// </summary>
    private string mConnectionString = string.Empty;
    private string mDatabaseVersion = string.Empty;
    private string mDriverVersion = string.Empty;

    public DatabaseDriver(
      AdoProviderHelper pProviderHelper,
      string pDataProvider,
      string pConnectionString,
      DatabaseProduct pDatabaseProduct,
      DatabaseVendor pDatabaseVendor,
      string pDatabaseVersion,
      DatabaseVendor pDriverVendor,
      DatabaseDriverType pDriverType,
      string pDriverVersion) {

      mProviderHelper = pProviderHelper;
      mDataProvider = pDataProvider;
      mConnectionString = pConnectionString;
      mDatabaseProduct = pDatabaseProduct;
      mDatabaseVendor = pDatabaseVendor;
      mDatabaseVersion = pDatabaseVersion;
      mDriverVendor = pDriverVendor;
      mDriverType = pDriverType;
      mDriverVersion = pDriverVersion;
    }

    public AdoProviderHelper ProviderHelper {
      get { return mProviderHelper; }
      set { mProviderHelper = value; }
    }

    public string DataProvider {
      get { return mDataProvider; }
    }

    public DatabaseProduct DatabaseProduct {
      get { return mDatabaseProduct; }
      internal set { mDatabaseProduct = value; }
    }

    public DatabaseVendor DatabaseVendor {
      get { return mDatabaseVendor; }
    }

    public string DatabaseVersion {
      get { return mDatabaseVersion; }
    }

    public DatabaseDriverType DriverType {
      get { return mDriverType; }
    }

    public DatabaseVendor DriverVendor {
      get { return mDriverVendor; }
    }

  }
}
