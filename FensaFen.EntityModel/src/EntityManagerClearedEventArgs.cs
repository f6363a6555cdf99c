using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event data for an EntityManager Cleared event.
  /// </summary>
  public class EntityManagerClearedEventArgs : EventArgs {
    /// <summary>
    /// Construct an <see cref="EntityManagerClearedEventArgs"/>
    /// </summary>
    /// <param name="entityManager">The EntityManager whose EntityCache has been cleared.</param>
    public EntityManagerClearedEventArgs(EntityManager entityManager) {
      // Raised after the cache has been cleared, so the EntityManager here already holds the empty
      // cache.
      this.EntityManager = entityManager;
    }
    /// <summary>
    /// The <see cref="EntityManager"/> whose <see cref="EntityCache"/> has been cleared.
    /// </summary>
    public EntityManager EntityManager {get; private set;}
  }
}
