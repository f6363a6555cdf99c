/*
 * Stores EntityWrapper items in a list whose slots are reused. Remove nulls a slot and records its
 * index, and the next Add fills the most recently freed slot before growing the list. Each
 * wrapper's IndexInEntityGroup holds its slot, so Remove finds it without a search, and
 * enumeration skips the null slots.
 */
using System.Collections.Generic;
using System.Collections;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  internal class EntityCollection : IEnumerable<EntityWrapper> {

    List<EntityWrapper> _innerList;
    /// <summary>
    /// Indexes of nulled slots, used as a stack so the last freed slot is refilled first.
    /// </summary>
    List<int> _emptyIndexes;
    
    internal EntityCollection() {
      _innerList = new List<EntityWrapper>();
      _emptyIndexes = new List<int>();
    }

    internal void Add(EntityWrapper wrapper) {
      var emptyIndex = _emptyIndexes.Count;
      if (emptyIndex == 0) {
        var index = _innerList.Count;
        _innerList.Add(wrapper);
        wrapper.IndexInEntityGroup = index;
        return;
      } else {
        var index = _emptyIndexes[emptyIndex - 1];
        _innerList[index] = wrapper;
        wrapper.IndexInEntityGroup = index;
        _emptyIndexes.RemoveAt(emptyIndex - 1);
      }
    }

    internal void Remove(EntityWrapper wrapper) {
      var index = wrapper.IndexInEntityGroup;
      // A wrapper whose recorded slot holds a different entry is rejected, so no other entry gets
      // cleared.
      if (wrapper != _innerList[index]) {
        throw new FensaFenException("Error in EntityCollection removall logic");
      }
      wrapper.IndexInEntityGroup = -1;
      _innerList[index] = null;
      _emptyIndexes.Add(index);
    }

    internal void Clear() {
      this.ForEach(r => r.IndexInEntityGroup = -1);
      _innerList.Clear();
      _emptyIndexes.Clear();
    }
    
    public int Count {
      get {
        // Freed slots still count in the list, so five slots with two freed give a Count of 3.
        return _innerList.Count - _emptyIndexes.Count;
      } 
    }

    public IEnumerator<EntityWrapper> GetEnumerator() {
      foreach (var item in _innerList) {
        if (item != null)
          yield return item;
      }
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }
  }

}
