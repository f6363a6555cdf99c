namespace FensaFen.Persistence {

  using System;

  /// <summary>
  /// EventArgs for PersistenceManager.CreatedEvent
  /// </summary>
  public class PersistenceManagerCreatedEventArgs : EventArgs {
    private PersistenceManager mPersistenceManager;

    /// <summary>
    /// The associated PersistenceManager 
    /// </summary>
    public PersistenceManager PersistenceManager {
      get {
        return this.mPersistenceManager;
      }
    }

    /// <summary><c>PersistenceManagerCreatedEventArgs </c> constructor</summary>
    /// <param name="pPersistenceManager">The associated PersistenceManager </param>
    public PersistenceManagerCreatedEventArgs(PersistenceManager pPersistenceManager) {
      // The reference is stored as given, with no null check here.
      mPersistenceManager = pPersistenceManager;
    }
  }
}
