namespace FensaFen.Persistence {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Class holding EventArgs sent with <see cref="EntityManager.EntitySaved"/> events
  /// </summary>
  public class EntitySavedEventArgs : EventArgs {
    private IList<Entity> mEntities;
    /// <summary>
    /// The entities involved in this EntitySaved event.
    /// </summary>
    public IList<Entity> Entities {
      get { return mEntities; }
    }

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="pEntities">The entities involved in this EntitySaved event.</param>
    public EntitySavedEventArgs(IList<Entity> pEntities) {
      // The list is stored as given, so handlers see any later changes the caller makes to it.
      mEntities = pEntities;
    }
  }
}
