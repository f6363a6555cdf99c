/*
 * Holds property-name-keyed dictionaries. OriginalValuesMap keeps saved property values and is
 * serialized under the given data contract names. ManyToManyChangeMap records, per navigation
 * property, which entities were added or removed, with opposite changes cancelling out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections;


namespace FensaFen.EntityModel {
  internal class BackupValuesMap : Dictionary<string, object> {
    public BackupValuesMap() { }
    public BackupValuesMap(IDictionary<String, object> map) : base(map) { }
  }

  [CollectionDataContract(
       Name = "OriginalValuesMap",
       ItemName = "OriginalValues",
       KeyName = "Name",
       ValueName = "OriginalValue"
   )]
  internal class OriginalValuesMap : BackupValuesMap {
    public OriginalValuesMap() { }
    public OriginalValuesMap(IDictionary<String, object> map) : base(map) { }
  }


  [CollectionDataContract(
       Name = "NavigationPropertyChangeMap",
       ItemName = "Item",
       KeyName = "Name",
       ValueName = "ChangeMemo"
   )]
  internal partial class ManyToManyChangeMap : Dictionary<string, List<ManyToManyChangeMemo>> {

    public ManyToManyChangeMap() { }

    /// <summary>
    /// For example, AddChangeMemo("Tags", e, true) followed by AddChangeMemo("Tags", e, false)
    /// removes the memo and leaves an empty list. Repeating the same direction changes nothing.
    /// Entities are matched by reference equality.
    /// </summary>
    public void AddChangeMemo(String propertyName, object entity, bool wasAdded) {
      List<ManyToManyChangeMemo> changeMemos;
      ManyToManyChangeMemo changeMemo;
      if (TryGetValue(propertyName, out changeMemos)) {
        changeMemo = changeMemos.FirstOrDefault(cm => cm.Entity == entity);
        if (changeMemo != null) {
          if (wasAdded != changeMemo.WasAdded) {
            changeMemos.Remove(changeMemo);
          }
          return;
        }
      } else {
        changeMemos = new List<ManyToManyChangeMemo>();
        Add(propertyName, changeMemos);
      }
      changeMemos.Add(new ManyToManyChangeMemo(entity, wasAdded));
    }

    public bool IsEmpty() {
      // Empty lists stay in the map after changes cancel out, so emptiness is judged by list
      // counts rather than keys; a map with no keys is also empty.
      return !this.Values.Any(v => v.Count > 0);
    }

  }

  [DataContract]
  internal class ManyToManyChangeMemo {
    public ManyToManyChangeMemo(object entity, bool wasAdded) {
      Entity = entity;
      WasAdded = wasAdded;
    }

    [DataMember]
    public object Entity { get; internal set; }

    [DataMember]
    public bool WasAdded { get; internal set; }

  }
}
