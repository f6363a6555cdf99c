/*
 * Holds settings for an entity manager; at present these are the batch size used when refetching
 * entities, which defaults to 200.
 */
using System;

namespace FensaFen.EntityModel {
  public class EntityManagerOptions {
    private int _refetchEntitiesBatchSize;

    public EntityManagerOptions() {
      _refetchEntitiesBatchSize = 200;
    }
    
    public void UpdateWith(EntityManagerOptions options) {
      // Copies the field directly, so the 50–750 check is skipped; a null argument throws
      // NullReferenceException.
      _refetchEntitiesBatchSize = options._refetchEntitiesBatchSize;
    }

    /// <summary>
    /// Gets/sets the batch size used when calling <see cref="EntityManager.RefetchEntitiesAsync"/>
    /// </summary>
    public Int32 RefetchEntitiesBatchSize {
      get {
        return _refetchEntitiesBatchSize;
      }
      set {
        // Both bounds are inclusive, so 50 and 750 are accepted while 49 or 751 throws.
        if (value < 50 || value > 750) {
          throw new ArgumentOutOfRangeException("value", "RefetchEntitiesBatchSize must be between 50 and 750");
        }
        _refetchEntitiesBatchSize = value;
      }
    }
  }
}
