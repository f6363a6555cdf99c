/*
 * Vendor and driver-kind codes that provider helpers pass when building a DatabaseDriver.
 */
using FensaFen.Util;

namespace FensaFen.Rdb {
  public enum DatabaseVendor {
    Unknown     = 0,
    Microsoft   = 1,
    Oracle      = 2,
    IBM         = 3,
    Sybase      = 4
  }

  public enum DatabaseDriverType {
    OLEDB       = 0,
    Native      = 1
  }
}
