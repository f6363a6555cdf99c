using System;
using System.Linq;
using System.ComponentModel.Composition;
using System.Runtime.Serialization;
using System.Globalization;
using FensaFen.Core.Composition;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// An id generator that generates temporary ids and then subsequently "creates" real ids to replace these temporary keys.
  /// </summary>
  /// <remarks>
  /// The FakeIdGenerator maintains a cache of <see cref="UniqueIdCollection">UniqueIds</see> representing temporary ids generated
  /// by it.  Therefore, a FakeIdGenerator must generate ids of all types it expects to encounter.  The <see cref="TempIdCache"/> property
  /// can be used to set or get the temp ID cache as a whole.
  /// </remarks>
  [DataContract]
  [ExportMetadata("IsFake", true)]
  [DefaultExportAttribute(typeof(IIdGenerator))]
  public class FakeIdGenerator : IIdGenerator, IIdentityIdGenerator {

    /// <summary>
    /// Seed for real ids; each generator created afterwards starts from the value at that time, and
    /// changes do not affect existing generators.
    /// </summary>
    public static long NextIdSeed = 1000000;
    /// <summary>
    /// Creates a FakeIdGenerator.
    /// </summary>
    public FakeIdGenerator() {

    }

    #region IIdGenerator

    /// <summary>
    /// Determines whether this FakeIdGenerator will generate temporary ids for the given DataSourceKey
    /// </summary>
    /// <param name="dataSourceKey"></param>
    /// <returns></returns>
    /// <remarks>
    /// A FakeIdGenerator will only generate temporary ids for a ClientEdmKey.  
    /// </remarks>
    public virtual Boolean IsApplicable(IDataSourceKey dataSourceKey) {
      // Throws if dataSourceKey is null.
      return typeof(ClientEdmKey).IsAssignableFrom(dataSourceKey.GetType());
    }


    /// <summary>
    /// Create a new temporary id that will be saved in the temp ID cache.
    /// </summary>
    /// <param name="property"></param>
    /// <returns></returns>
    public virtual object GetNextTempId(DataEntityProperty property) {
      
      // Integral temp ids count down from -100 (-100, -101, ...), so they never collide with the
      // positive real ids from GetRealIdMap.
      object nextId;
      if (property.DataType == typeof(Guid)) {
        nextId = Guid.NewGuid();
      } else if (property.DataType == typeof(DateTime)) {
        // DateTime.Now can repeat between rapid calls, so two DateTime temp ids may be equal.
        nextId = DateTime.Now;
      } else if (TypeFns.IsIntegralType(property.DataType)) {
        try {
          // Throws if -100 minus the ids already issued does not fit the key type, as with
          // unsigned types that cannot hold negative values.
          nextId = Convert.ChangeType(_nextTempId, property.DataType, NumberFormatInfo.InvariantInfo);
          _nextTempId--;
        } catch {
          throw new Exception("FakeIdGenerator was unable to create a numeric temp id for datatype: " + property.DataType);
        }
      } else {
        throw new Exception("FakeIdGenerator was unable to create a temp id for datatype: " + property.DataType);
      }
      _tempIds.Add(new UniqueId(property, nextId));
      return nextId;
    }

    /// <summary>
    /// Returns the current temp ID cache, which is a <see cref="UniqueIdCollection"/>.
    /// </summary>
    public virtual UniqueIdCollection TempIds {
      get {
        // Returns a new collection, so callers cannot change the cache through it; TempIdCache
        // returns the live one.
        UniqueIdCollection tempIds = new UniqueIdCollection(_tempIds);
        return tempIds;
      }
    }


    /// <summary>
    /// Returns a boolean indicating whether the given <see cref="UniqueId"/> is considered a temporary id by this <see cref="FakeIdGenerator">id generator</see>.
    /// </summary>
    /// <param name="uniqueId">The id to check</param>
    /// <returns>A boolean indicating whether the given <see cref="UniqueId"/> is considered a temporary id by this <see cref="FakeIdGenerator">id generator</see></returns>
    public virtual bool IsTempId(UniqueId uniqueId) {
      return _tempIds.Contains(uniqueId);
    }

    /// <summary>
    /// Reset the cache of temporary ids
    /// </summary>
    public virtual void Reset() {
      // Restores the starting values of a new generator, except the real id counter, which keeps
      // counting.
      this._nextTempId = -100;
      this._tempIds.Clear();
    }

    /// <summary>
    /// Allows the FakeIdGenerator to substitute a real id for a temporary id.
    /// </summary>
    /// <param name="tempIds"></param>
    /// <param name="dataSourceKey"></param>
    /// <returns></returns>
    public virtual UniqueIdMap GetRealIdMap(UniqueIdCollection tempIds, IDataSourceKey dataSourceKey) {
      UniqueIdMap realIdMap = new UniqueIdMap();
      // Ids are grouped by property, but integral values all come from one counter, so with seed
      // 1000000 the first three ids become 1000001, 1000002, 1000003 whatever their properties.
      var groupedTempIds = tempIds.GroupBy(uid => uid.Property).ToList();
      foreach (var prop_and_tempIds in groupedTempIds) {
        var prop = prop_and_tempIds.Key;
        bool bIntType = TypeFns.IsIntegralType(prop.DataType);
        foreach (var tempId in prop_and_tempIds) {
          object realId;
          if (bIntType) {
            _nextRealId++;
            realId = Convert.ChangeType(_nextRealId, tempId.Property.DataType, NumberFormatInfo.InvariantInfo);
          } else {
            // Guid and DateTime temp ids are kept unchanged as real ids.
            realId = tempId.Value;
          }
          realIdMap.Add(tempId, realId);
        }
      }
      return realIdMap;
    }

    #endregion

    /// <summary>
    /// The current temporary id cache.
    /// </summary>
    [DataMember]
    public virtual UniqueIdCollection TempIdCache {
      get { return _tempIds; }
      set { _tempIds = value; }
    }

    /// <summary>
    /// Since all temporary ids are real in the Fake version of GetRealIdMap, this property is meaningless.
    /// No other IdGenerators may follow this one.
    /// </summary>
    public IIdGenerator NextIdGenerator { get; set; }

    #region Ivars
    private long _nextTempId = -100;
    private long _nextRealId = NextIdSeed;
    private UniqueIdCollection _tempIds = new UniqueIdCollection();
    #endregion


  }
}
