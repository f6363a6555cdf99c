using System.Security.Permissions;
using System.Transactions;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Define how ADO.Net becomes part of DTC transaction 
  /// </summary>
  public enum UseDTCOption {
    /// <summary>
    /// Use value in configuration file
    /// </summary>
    UseConfigurationSetting,
    /// <summary>
    /// Enlist all Ado.Net connections in DTC transactions
    /// </summary>
    True,
    /// <summary>
    /// Don't enlist Ado.Net connections in DTC transactions
    /// </summary>
    False
  }
}
