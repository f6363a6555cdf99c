using System;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// Event arguments sent to handlers of the <see cref="EntityManager.EntityManagerCleared"/>
  /// event.
  /// </summary>
  public class EntityManagerClearedEventArgs : EventArgs
  {
    /// <summary>
    /// Construct an instance;
    /// </summary>
    public EntityManagerClearedEventArgs(EntityManager entityManager) {
      // The manager may be null; it is stored as given.
      EntityManager = entityManager;
    }

    /// <summary>
    /// The EntityManager that was cleared.
    /// </summary>
    public EntityManager EntityManager {
      get;
      private set;
    }
  }
}
