using System;

namespace FensaFen.Persistence {

  /// <summary>
  /// Used internally.
  /// </summary>
  public interface IPersistenceServerInternal {
    /// <summary>
    /// Provides access to the internal PersistenceManager on the server.
    /// </summary>
    /// <param name="pSessionBundle">The specified SessionBundle</param>
    /// <returns>The specified PersistenceManager</returns>
    PersistenceManager GetPersistenceManager(SessionBundle pSessionBundle);
    /// <summary>
    /// Server-side counterpart of IPersistenceServer.LogComment with an identical parameter list
    /// and defaults. Keep the two signatures in step, because callers may use either contract with
    /// the same arguments.
    /// </summary>
    void LogComment(SessionBundle pSessionBundle, Guid assignmentId, Guid userId, string comment, bool isNote = false, Guid? processTypeId = null, int? noteNbr = null, bool? isManual = null);
    /// <summary>
    /// Returns the principal of the session identified by the bundle, the same instance for every
    /// call of one session.
    /// </summary>
    System.Security.Principal.IPrincipal GetPrincipal(SessionBundle pSessionBundle);
  }
}
