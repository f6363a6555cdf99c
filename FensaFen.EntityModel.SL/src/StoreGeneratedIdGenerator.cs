using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.EntityModel;
using System.ComponentModel.Composition;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Generates temporary ids whose db counterparts are auto-incremented.
  /// Uses whatever client-side regime for generating ids that do NOT
  /// correspond to auto-incremented properties.
  /// </summary>
  /// <remarks>
  /// Add as-needed, if neither sequential guids nor ids that derive from sequential guids, are sufficient.
  /// </remarks>
  [ExportMetadata("IsFake", false), DefaultExport(typeof(IIdGenerator))]
  [DataContract]
  public class StoreGeneratedIdGenerator : IIdentityIdGenerator {

    /// <summary>
    /// Constructor
    /// </summary>
    public StoreGeneratedIdGenerator() {
      // A null-object default means the delegation calls below need no null checks until someone
      // assigns NextIdGenerator.
      _nextIdGenerator = new NullIdGenerator();
    }

    /// <summary>
    /// Indicates whether this generator applies to the given data source key.
    /// </summary>
    public bool IsApplicable(FensaFen.Core.IDataSourceKey dataSourceKey) {
      // Applies only when the key is a ClientEdmKey or a subtype; a null key throws.
      return typeof(ClientEdmKey).IsAssignableFrom(dataSourceKey.GetType());
    }

    private IIdGenerator _nextIdGenerator;

    /// <summary>
    /// The IdGenerator that is used to generate a valid temporary id 
    /// when this Generator cannot do so.
    /// </summary>
    [DataMember]
    public IIdGenerator NextIdGenerator {
      get { return _nextIdGenerator; }
      set { _nextIdGenerator = value; }
    }

    /// <summary>
    /// Temp ids count down from -100, e.g. -100, -101, -102, which keeps them apart from the
    /// positive keys a database usually assigns.
    /// </summary>
    private long _nextId = -100;
    private UniqueIdCollection _tempIds = new UniqueIdCollection();

     /// <summary>
    /// Generates/returns the next temporary id.
    /// </summary>
    /// <param name="property">The property that will hold the temporary id.</param>
    /// <returns>The temporary id.</returns>
    /// <remarks>
    /// For auto-incrementing properties it returns a unique negative number starting with _nextId that decrements every time.
    /// Otherwise delegates the call to its NextIdGenerator.
    /// </remarks>
    public object GetNextTempId(DataEntityProperty property) {

      // Non-identity properties are left entirely to the chained generator.
      if (!property.IsAutoIncrementing) { return NextIdGenerator.GetNextTempId(property); }
      object result;
      if (property.DataType == typeof(Guid)) {
        // Guid identity keys get a random Guid and do not consume a number from the counter.
        result = Guid.NewGuid();
      } else {
        try {
          // Conversion happens before the decrement, so a type that cannot convert leaves the
          // counter unchanged; a byte key, for example, fails because -100 is out of range.
          result = Convert.ChangeType(_nextId, property.DataType, CultureInfo.InvariantCulture);
          _nextId--;
        } catch {
          throw new Exception("StoreGeneratedIdGenerator was unable to create a temp id for datatype: " + property.DataType);
        }
      }
      // Recording the id is what later lets IsTempId recognise it.
      _tempIds.Add(new UniqueId(property, result));
      return result;
    }

    /// <summary>
    /// The current group of temporary ids
    /// </summary>
    public UniqueIdCollection TempIds {
      get {
        var result = new UniqueIdCollection();
        // Builds a new set on every read, merging the chained generator's ids with this one's;
        // changes to the result do not reach either generator.
        result.AddRange(NextIdGenerator.TempIds);
        result.AddRange(_tempIds);
        return result;
      }
    }

    /// <summary>
    /// Together with SerializedNextId, this lets a serialized generator resume without reissuing
    /// ids it has already handed out.
    /// </summary>
    [DataMember]
    internal UniqueIdCollection TempIdCache {
      get { return _tempIds; }
      set {
        _tempIds = value;
      }
    }

    [DataMember]
    internal long SerializedNextId {
      get { return _nextId; }
      set { _nextId = value; }
    }

    /// <summary>
    /// Indicates whether a given UniqueId corresponds to a temporary id.
    /// </summary>
    /// <param name="uniqueId">The id to test</param>
    /// <returns>True if a temporary id, else false</returns>
    /// <remarks>
    /// delegates to NextIdGenerator if we didn't generate this contained in the property
    /// </remarks>
    public bool IsTempId(UniqueId uniqueId) {
      if (!uniqueId.Property.IsAutoIncrementing) { return NextIdGenerator.IsTempId(uniqueId); }
      // Only ids recorded since the last Reset count as temporary.
      return _tempIds.Contains(uniqueId);
    }

    /// <summary>
    /// Resets the generator - resets _nextId to -100 and temp cache to empty, and also resets the NextIdGenerator
    /// </summary>
    public void Reset() {
      NextIdGenerator.Reset();
      // After a reset, ids can repeat values that were issued before it.
      _nextId = -100;
      _tempIds.Clear();
    }

    /// <summary>
    /// Returns default UniqueIdMap for a given set of temporary ids. 
    /// </summary>
    /// <param name="tempIds">Collection of temporaryIds to work with</param>
    /// <returns>UniqueIdMap for these tempIds</returns>
    /// <remarks>
    /// Because these ids are indicated as auto-incrementes, we do not need to generate real ids now.
    /// The server will provide them at save time.
    /// The resulting map will have the correct keys but the values will not be filled in.
    /// </remarks>
    public UniqueIdMap GetRealIdMap(UniqueIdCollection tempIds, IDataSourceKey dataSourceKey) {
      // If no id belongs to an identity property, the whole set is handed to the chained
      // generator.
      if (!tempIds.ContainsIdentityIds) { return NextIdGenerator.GetRealIdMap(tempIds, dataSourceKey); }

      // we only generate a map for those that we know about

      UniqueIdMap result = new UniqueIdMap();
      UniqueIdCollection deferredIds = new UniqueIdCollection();

      DataEntityProperty property = null;
      // Sorted by UniqueId.CompareTo so the map is built in a stable order.
      foreach (UniqueId uid in tempIds.ToList().OrderBy(uid => uid)) {
        property = uid.Property;
        if (property.IsAutoIncrementing) {
          // A null value means the real id is not known yet and will be filled in by the server at
          // save time.
          result.Add(uid, null);
        } else {
          deferredIds.Add(uid);
        }
      }

      if (deferredIds.Count > 0) {
        // AddMap throws if the chained generator returns a key already in the map.
        result.AddMap(NextIdGenerator.GetRealIdMap(deferredIds, dataSourceKey));
      }
      return result;
    }
  }
}
