using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A set of UniqueIds.
  /// </summary>
  [CollectionDataContract()]
  public class UniqueIdCollection : HashSet<UniqueId> {

    /// <summary>
    /// Constructs an empty UniqueIdCollection
    /// </summary>
    public UniqueIdCollection() {
    }

    /// <summary>
    /// Constructs a UniqueIdCollection from an IEnumerable of UniqueIds
    /// </summary>
    /// <param name="uniqueIds">The UniqueIds to add.</param>
    public UniqueIdCollection(IEnumerable<UniqueId> uniqueIds) : base(uniqueIds) {
    }

    /// <summary>
    /// Adds a range of UniqueIds to this collection
    /// </summary>
    /// <param name="uniqueIds">The UniqueIds to add.</param>
    public void AddRange(IEnumerable<UniqueId> uniqueIds) {
      foreach (UniqueId uniqueId in uniqueIds) {
        // Duplicates are dropped silently, because HashSet.Add simply returns false for them.
        base.Add(uniqueId);
      }
    }

    /// <summary>
    /// Whether any of the ids belong to an auto-incrementing property.
    /// </summary>
    public bool ContainsIdentityIds {
      // An empty collection yields false.
      get { return this.Any(id => id.Property.IsAutoIncrementing); }
    }
  }
}
