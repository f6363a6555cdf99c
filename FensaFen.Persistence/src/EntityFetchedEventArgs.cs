using System;
using System.Collections.Generic;

namespace FensaFen.Persistence {
  /// <summary>
  /// An event args for a EntityFetched event.
  /// </summary>
  public class EntityFetchedEventArgs : EventArgs {
    private IEntityQuery mEntityQuery;
    private IList<Entity> mEntities;

    /// <summary>
    /// The EntityQuery that was used for the fetch.
    /// </summary>
    public IEntityQuery Query {
      get { return mEntityQuery; }
    }
    /// <summary>
    /// A list of Entities that were fetched from the database
    /// </summary>
    public IList<Entity> Entities {
      get { return mEntities; }
    }

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="pEntityQuery"></param>
    /// <param name="pEntities"></param>
    public EntityFetchedEventArgs(IEntityQuery pEntityQuery, IList<Entity> pEntities) {
      this.mEntityQuery = pEntityQuery;
      // The list is kept by reference, not copied, so handlers see the caller's list itself. A
      // null list is accepted without a check.
      this.mEntities = pEntities;
    }
  }
}
