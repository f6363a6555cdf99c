using System.Collections.Generic;
using Garvinex.NHEntities.DB;

namespace FensaFen.Persistence {
  /// <summary>
  /// Declares a contract to perform authentication and authorization for the persistence service.
  /// </summary>
  public interface IPersistenceLoginManager {

    /// <summary>
    /// Authenticates a user and begins a session.
    /// </summary>
    /// <param name="pCredential">The login credentials.</param>
    /// <param name="pManager">The persistence manager.</param>
    /// <returns>A session bundle.</returns>
    SessionBundle Login(ILoginCredential pCredential, PersistenceManager pManager);

    /// <summary>
    /// Returns the subscriber companies the user behind the given session bundle may open. The
    /// bundle should come from a prior Login on this manager, since it carries the authenticated
    /// identity.
    /// </summary>
    List<SubscriberCompany> GetUserCompanyList(SessionBundle pSessionBundle);
  }
}
