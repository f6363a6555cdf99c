using FensaFen.Util;
using FensaFen.Verification;

namespace FensaFen.Persistence {
  /// <summary>
  /// The contract object passed to a Provider to obtain a PersistenceService.
  /// </summary>
  public interface IPersistenceService {
    /// <summary>
    /// Gets the PersistenceServer that implements IPersistenceService.
    /// </summary>
    /// <param name="pServerName">The server name.</param>
    /// <returns>The PersistenceServer.</returns>
    IPersistenceServer GetPersistenceServer(string pServerName);

    /// <summary>
    /// Gets a value indicating whether the IPersistenceService instance can be pinged.
    /// </summary>
    /// <returns>True if the current instance can be pinged, otherwise false.</returns>
    [DoNotTrace]
    bool Ping();
  }
}
