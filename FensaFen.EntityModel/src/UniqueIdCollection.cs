using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A Collection of UniqueId instances.
  /// </summary>
  [CollectionDataContract]
  public class UniqueIdCollection : HashSet<UniqueId> {

    /// <summary>
    /// Constructs an empty UniqueIdCollection.
    /// </summary>
    public UniqueIdCollection() { }

    /// <summary>
    /// Constructs a collection with all of the UniqueIds contained in the supplied enumerable.
    /// </summary>
    /// <param name="uniqueIds"></param>
    public UniqueIdCollection(IEnumerable<UniqueId> uniqueIds)
      : base(uniqueIds) { }

    /// <summary>
    /// Adds all of the UniqueIds in the supplied enumerable to this collection.
    /// </summary>
    /// <param name="uniqueIds"></param>
    public void AddRange(IEnumerable<UniqueId> uniqueIds) {
      // Duplicates, as defined by UniqueId.Equals, are ignored silently.
      foreach (UniqueId uniqueId in uniqueIds) {
        Add(uniqueId);
      }
    }

    /// <summary>
    /// Returns true if any of the UniqueId instances in this collection contain autoIncrementing Temp ids.
    /// </summary>
    public bool ContainsIdentityIds {
      // Returns false for an empty collection.
      get { return this.Any(id => id.Property.IsAutoIncrementing); }
    }

  }

}
