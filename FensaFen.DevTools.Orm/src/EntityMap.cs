/*
 * Indexes MetaEntity objects by owner and source name so callers can find every entity for a
 * table, and describes a foreign key as primary and foreign owner/table names plus pairs of mapped
 * columns. EntityMap builds its index once in the constructor, and lookups and Contains rebuild
 * keys the same way, so both sides agree on how an owner-less name is keyed.
 */
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.DevTools.Orm {
  public class EntityMap {
    /// <summary>
    /// Entities that share a key, such as two with Owner "dbo" and SourceName "Orders", both go
    /// into the one list under "dbo.Orders".
    /// </summary>
    public EntityMap(IList<MetaEntity> pMetaEntities) {
      foreach (MetaEntity item in pMetaEntities) {
        string key = BuildKey(item);
        List<MetaEntity> list;
        if (!mMap.TryGetValue(key, out list)) {
          list = new List<MetaEntity>();
          mMap[key] = list;
        }
        list.Add(item);
      }
    }

    public IList<MetaEntity> GetEntities(string pOwnerName, string pTableName) {
      string key = BuildKey(pOwnerName, pTableName);
      List<MetaEntity> list;
      if (!mMap.TryGetValue(key, out list)) {
        // An unknown key yields one shared read-only empty list instead of null, so callers can
        // enumerate the result without checking it.
        return mEmptyList;
      }
      else {
        // Returns the list held in the map, not a copy.
        return list;
      }
    }

    public bool Contains(string pOwnerName, string pTableName) {
      string key = BuildKey(pOwnerName, pTableName);
      return mMap.ContainsKey(key);
    }

    /// <summary>
    /// Flattens all groups into a new list, built afresh on each call.
    /// </summary>
    public IList<MetaEntity> GetEntities() {
      List<MetaEntity> list = new List<MetaEntity>();
      foreach (List<MetaEntity> item in mMap.Values) {
        list.AddRange(item);
      }
      return list;
    }

    string BuildKey(MetaEntity pMetaEntity) {
      return BuildKey(pMetaEntity.Owner, pMetaEntity.SourceName);
    }

    /// <summary>
    /// A null or empty owner leaves the bare table name as the key, so "Orders" and "dbo.Orders"
    /// are different keys. Matching uses the dictionary's default case-sensitive string comparison.
    /// </summary>
    string BuildKey(string pOwnerName, string pTableName) {
      if (string.IsNullOrEmpty(pOwnerName)) {
        return pTableName;
      }
      else {
        return pOwnerName + "." + pTableName;
      }
    }

    Dictionary<string, List<MetaEntity>> mMap = new Dictionary<string, List<MetaEntity>>();
    IList<MetaEntity> mEmptyList = new List<MetaEntity>().AsReadOnly();
  }
  
  public class FkSchema {
    public FkSchema(string pName, string pPkOwnerName, string pPkTableName, string pFkOwnerName, string pFkTableName) {
      mFkName = pName;
      mPkOwnerName = pPkOwnerName;
      mPkTableName = pPkTableName;
      mFkOwnerName = pFkOwnerName;
      mFkTableName = pFkTableName;
    }

    public string FkName {
      get { return mFkName; }
    }

    public string FkOwnerName {
      get { return mFkOwnerName; }
    }

    public string FkTableName {
      get { return mFkTableName; }
    }

    public string PkOwnerName {
      get { return mPkOwnerName; }
    }

    public string PkTableName {
      get { return mPkTableName; }
    }

    /// <summary>
    /// Returns the index the pair was appended at, and pairs keep the order they were added in.
    /// </summary>
    public int AddColumnMapping(string pPkColumnName,  string pFkColumnName) {
      return ColumnMappings.Add(new FkColumnMapping(pPkColumnName, pFkColumnName));
    }

    public FkColumnMappingCollection ColumnMappings {
      get {
        return mColumnMappings;
      }
    }

    public class FkColumnMappingCollection : System.Collections.CollectionBase {
      public FkColumnMapping this[int pIndex] {
        get {
          return ((FkColumnMapping) this.List[pIndex]);
        }
      }

      public int Add(FkColumnMapping pMapping) {
        return this.List.Add(pMapping);
      }

    }

    public class FkColumnMapping {
      public FkColumnMapping(string pPkColumnName, string pFkColumnName) {
        mPkColumnName = pPkColumnName;
        mFkColumnName = pFkColumnName;
      }

      public string FkColumnName {
        get { return mFkColumnName; }
      }

      public string PkColumnName {
        get { return mPkColumnName; }
      }

      string mFkColumnName, mPkColumnName;
    }

    string mFkName, mPkOwnerName, mFkOwnerName, mPkTableName, mFkTableName;
    FkColumnMappingCollection mColumnMappings = new FkColumnMappingCollection();
  }

}
