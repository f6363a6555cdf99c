using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A Dictionary with UniqueId instances as the key.
  /// </summary>
  [CollectionDataContract]
  public class UniqueIdMap : Dictionary<UniqueId,Object> {

    /// <summary>
    /// Constructs an empty UniqueIdMap.
    /// </summary>
    public UniqueIdMap() { }

    /// <summary>
    /// Constructs a new UniqueIdMap whose keys are set from the supplied UniqueIdCollection. The map values will be null.
    /// </summary>
    /// <param name="collection"></param>
    public UniqueIdMap(UniqueIdCollection collection) {
      AddCollection(collection);
    }

    /// <summary>
    /// Constructs a new UniqueIdMap whose Keys and Values are set from the key value pairs
    /// contained in the supplied maps enumerable.
    /// </summary>
    /// <param name="maps">An enumerable of UniqueIdMap instances</param>
    public UniqueIdMap(IEnumerable<UniqueIdMap> maps) {
      foreach (UniqueIdMap m in maps) {
        AddMap(m);
      }
    }

    /// <summary>
    /// Adds all of the key value pairs contained in the 'map' into this one.
    /// </summary>
    /// <param name="map">The UniqueIdMap to add</param>
    public void AddMap(UniqueIdMap map) {
      // A null map is ignored, the same as an empty one.
      if ( map == null ) {
        return;
      }
      foreach (var kvp in map) {
        // Add throws on a key that is already present, so overlapping maps cannot be merged.
        Add(kvp.Key, kvp.Value);
      }
    }

    /// <summary>
    /// Adds all of the UniqueId members in the collection to this UniqueIdMap. The 
    /// map values will be null.
    /// </summary>
    /// <param name="collection">The UniquIdCollection to add</param>
    public void AddCollection(UniqueIdCollection collection) {
      // A null or empty collection adds nothing.
      if (collection == null || collection.Count == 0) {
        return;
      }
      collection.ForEach(u => Add(u, null));
    }

    /// <summary>
    /// Constructs a UniqueIdCollection from this UniqueIdMap's Keys
    /// </summary>
    /// <returns>A new UniqueIdCollection containing the keys of the this map.</returns>
    public UniqueIdCollection ToCollection() {
      // Only keys are copied; the mapped values are dropped.
      return new UniqueIdCollection(this.Keys);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="T:System.Collections.Generic.Dictionary`2"/> class with serialized data.
    /// </summary>
    /// <param name="info">A <see cref="T:System.Runtime.Serialization.SerializationInfo"/> object containing the information required to serialize the <see cref="T:System.Collections.Generic.Dictionary`2"/>.</param>
    /// <param name="context">A <see cref="T:System.Runtime.Serialization.StreamingContext"/> structure containing the source and destination of the serialized stream associated with the <see cref="T:System.Collections.Generic.Dictionary`2"/>.</param>
    /// <exception cref="T:System.ArgumentNullException">
    /// 	<paramref name="info"/> is null.</exception>
    protected UniqueIdMap(SerializationInfo info, StreamingContext context)
      : base(info, context) {
    }
  }
}
