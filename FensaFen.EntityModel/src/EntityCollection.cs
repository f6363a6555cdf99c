/*
 * Keeps EntityAspect entries in a list whose slots never shift, so each entry's IndexInEntityGroup
 * stays valid; Remove nulls a slot and records it as empty, and Add refills the most recently
 * freed slot before growing the list.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using FensaFen.Core;
using FensaFen.Linq;
  
namespace FensaFen.EntityModel {
    /// <summary>
    /// Wrapper around an EntityGroup's underlying list of EntityWrapper which handles empty indexes correctly.
    /// </summary>
    internal class EntityCollection : IEnumerable<EntityAspect> {

    internal EntityCollection() {
      _innerList = new List<EntityAspect>();
      _emptyIndexes = new List<int>();
    }

    internal void Add(EntityAspect wrapper) {
      int potentialEmptyCount = _emptyIndexes.Count;
      // no more empty spots available so add to the end
      if (potentialEmptyCount == 0) {
        int inx = _innerList.Count;
        _innerList.Add(wrapper);
        wrapper.IndexInEntityGroup = inx;
      } else {
        // Takes the last freed index, so slots are reused newest first: after removing index 1 and
        // then index 4, the next Add fills 4.
        int inx = _emptyIndexes[potentialEmptyCount - 1];
        _innerList[inx] = wrapper;
        wrapper.IndexInEntityGroup = inx;
        _emptyIndexes.RemoveAt(potentialEmptyCount - 1);
      }
    }

    internal void Remove(EntityAspect wrapper) {
      int inx = wrapper.IndexInEntityGroup;
      // The index stored on the wrapper must point back to this same entry; a mismatch means the
      // slot bookkeeping is out of step.
      if (wrapper != _innerList[inx]) {
        throw new FensaFenException("Error in EntityCollection removall logic");
      }
      wrapper.IndexInEntityGroup = -1;
      _innerList[inx] = null;
      _emptyIndexes.Add(inx);

    }

    internal void Clear() {
      this.ForEach(r => r.IndexInEntityGroup = -1);
      _innerList.Clear();
      _emptyIndexes.Clear();
    }

    public int Count {
      get {
        // Freed slots still sit in the list, so they are subtracted: three slots with one freed
        // gives 2.
        return _innerList.Count - _emptyIndexes.Count;
      }
    }

    public System.Collections.Generic.IEnumerator<EntityAspect> GetEnumerator() {
      foreach (var item in _innerList) {
        if (item != null) {
          yield return item;
        }
      }
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return this.GetEnumerator();
    }

    private List<EntityAspect> _innerList;
    private List<Int32> _emptyIndexes;
  }
}
