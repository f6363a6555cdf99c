namespace FensaFen.Persistence {
  using System.ComponentModel;
  using System.Collections.Generic;

  /// <summary>
  /// Class holding EventArgs sent with <see cref="EntityManager.EntitySaving"/> events
  /// </summary>
  public class EntitySavingEventArgs : CancelEventArgs {
    private IList<Entity> mEntities;
    /// <summary>
    /// The entities involved in this EntitySaving event.
    /// </summary>
    public IList<Entity> Entities {
      get { return mEntities; }
    }

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="pEntities">The entities involved in this EntitySaving event.</param>
    public EntitySavingEventArgs(IList<Entity> pEntities) {
      // The list is stored as given. The Cancel flag inherited from CancelEventArgs lets handlers
      // ask for the save to be stopped.
      mEntities = pEntities;
    }
  }
}
