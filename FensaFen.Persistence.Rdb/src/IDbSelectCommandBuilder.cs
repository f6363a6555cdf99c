using System.Data.Common;
using FensaFen.Rdb;

namespace FensaFen.Persistence.Rdb{
  /// <summary>
  /// Interface defining the methods utilized for formatting the SQL statement parmaters
  /// for select operations in the Rdb Persistence libraries.
  /// </summary>
  public interface IDbSelectCommandBuilder {

    /// <summary>
    /// Formats the command string with object qualifiers and sets up any required parameters.
    /// </summary>
    /// <param name="pCommand">DbCommand instance to set the CommandText and CommandParameters.</param>
    /// <param name="pAdoHelper">AdoHelper instance used to set up the DbCommand.</param>
    void UpdateDbCommand(DbCommand pCommand, AdoHelper pAdoHelper);
    /// <summary>
    /// Read-only SQL text of the select. The interface gives no setter, so only the implementer
    /// decides it, while UpdateDbCommand fills the DbCommand.
    /// </summary>
    string SQL {get; }
  }
}
