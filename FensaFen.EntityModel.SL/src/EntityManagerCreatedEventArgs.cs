using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// EventArgs for the EntityManagerCreated event.
  /// </summary>
  public class EntityManagerCreatedEventArgs : EventArgs {
    private EntityManager mEntityManager;
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="pEntityManager">EntityManager created as a result of case being raised.</param>
    public EntityManagerCreatedEventArgs(EntityManager pEntityManager) {
      // The manager is stored as given and exposed read-only, so handlers cannot replace it.
      mEntityManager = pEntityManager;
    }

    /// <summary>
    /// EntityManager accessor.
    /// </summary>
    public EntityManager EntityManager {
      get { return mEntityManager; }
    }
  }
}
