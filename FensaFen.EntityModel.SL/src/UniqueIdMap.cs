using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.EntityModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The UniqueIdMap is the mechanism used by FensaFen to 
  /// keep track of the many ways 
  /// that a DataEntityProperty can be "uniquely" identified. Under
  /// most circumstances this collection will not be examined by
  /// an application, but in the case where some custom fixup
  /// of temporary ids is being done, then thre may be a need
  /// to examine this collection.
  /// </summary>
  [CollectionDataContract()]
  public class UniqueIdMap : Dictionary<UniqueId, Object> {

    /// <summary>
    /// Constructs an empty UniqueIdMap
    /// </summary>
    public UniqueIdMap() {
    }

    /// <summary>
    /// Constructs a UniqueIdMap from a UniqueIdCollection
    /// </summary>
    /// <param name="collection">A UniqueIdCollection to be converted into a UniqueIdMap.</param>
    public UniqueIdMap(UniqueIdCollection collection) {
      // Every key is added with a null value, meaning no real id has been assigned yet.
      AddCollection(collection);
    }

    /// <summary>
    /// Constructs a UniqueIdMap from an IEnumerable of UniqueIdMaps.  Useful when combining multiple maps.
    /// </summary>
    /// <param name="maps">An IEnumerable of UniqueIdMaps to be 'unioned' into a single UniqueIdMap.</param>
    public UniqueIdMap(IEnumerable<UniqueIdMap> maps) {
      foreach (UniqueIdMap map in maps) {
        // An id that appears in two maps makes Dictionary.Add throw.
        AddMap(map);
      }
    }

    /// <summary>
    /// Adds an existing Map to this Map
    /// </summary>
    /// <param name="map">The existing Map to be added.</param>
    public void AddMap(UniqueIdMap map) {
      if (map == null) return;
      foreach (var kvp in map) {
        // Add throws on a key that is already present; maps are combined, never merged.
        base.Add(kvp.Key, kvp.Value);
      }
    }

    public void AddCollection(UniqueIdCollection collection) {
      if (collection != null && collection.Count > 0) {
        // A duplicate key throws for the same reason.
        collection.ForEach(u => base.Add(u, null));
      }
    }

    public UniqueIdCollection ToCollection() {
      // Only keys are kept; the mapped values are lost.
      return new UniqueIdCollection(this.Keys);
    }
  }
}
