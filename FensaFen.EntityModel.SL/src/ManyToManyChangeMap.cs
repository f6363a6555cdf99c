/*
 * Records, per navigation property name, which entities were added to or removed from a
 * many-to-many relationship. An opposite change for the same entity cancels the earlier one, so
 * the map keeps only net changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Keep track of changes in many to many navigation properties.
  /// </summary>
  [CollectionDataContract(Name = "NavigationPropertyChangeMap", ItemName = "Item", KeyName = "Name", ValueName = "ChangeMemo")]
  internal class ManyToManyChangeMap : Dictionary<string, List<ManyToManyChangeMemo>> {
    public ManyToManyChangeMap() {
    }

    public void AddChangeMemo(string propertyName, object entity, bool wasAdded) {
      List<ManyToManyChangeMemo> memos;
      ManyToManyChangeMemo memo;
      if (TryGetValue(propertyName, out memos)) {
        // Entity is typed object, so this == compares references.
        memo = memos.FirstOrDefault(cm => cm.Entity == entity);
        if (memo != null) {
          // For example add then remove drops the memo, while add then add keeps the single first
          // memo.
          if (wasAdded != memo.WasAdded) {
            memos.Remove(memo);
          }
          return;
        }
      } else {
        memos = new List<ManyToManyChangeMemo>();
        // A list can later become empty through cancellation and the key stays, which is why
        // IsEmpty counts entries rather than keys.
        Add(propertyName, memos);
      }
      memos.Add(new ManyToManyChangeMemo(entity, wasAdded));
    }

    public bool IsEmpty() {
      // Also true for a map with no keys at all.
      return !Values.Any(v => v.Count > 0);
    }
  }

  [DataContract]
  internal class ManyToManyChangeMemo {
    public ManyToManyChangeMemo(Object entity, bool wasAdded) {
      Entity = entity;
      WasAdded = wasAdded;
    }
    [DataMember]
    public Object Entity { get; internal set; }
    [DataMember]
    public Boolean WasAdded { get; internal set; }
  }
}
