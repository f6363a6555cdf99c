using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FensaFen.Util {
  /// <summary>
  /// A collection without duplicates that keeps the order in which items were first added.
  /// </summary>
  [Serializable]
  public class Set : ICollection {
    public Set() { }
    public Set(IEnumerable pValues) { AddRange(pValues); }

    public bool Add(object pItem) {
      // A duplicate returns false and keeps the item's first position. A null item throws, since
      // dictionary keys cannot be null.
      if (mIndex.ContainsKey(pItem)) return false;
      mIndex.Add(pItem, null);
      mItems.Add(pItem);
      return true;
    }
    public void AddRange(IEnumerable pValues) { foreach (var item in pValues) Add(item); }
    public bool Contains(object pItem) { return mIndex.ContainsKey(pItem); }
    public bool Remove(object pItem) {
      if (!mIndex.Remove(pItem)) return false;
      // mIndex and mItems always hold the same items, so removing from one requires removing from
      // the other.
      mItems.Remove(pItem);
      return true;
    }
    /// <summary>
    /// A read-only wrapper over the live list, so it shows later additions and removals.
    /// </summary>
    public ICollection Items { get { return ArrayList.ReadOnly(mItems); } }
    public int Count { get { return mItems.Count; } }
    public Array ToArray(Type pElementType) { return mItems.ToArray(pElementType); }

    /// <summary>
    /// pA's items come first, then pB's new ones; e.g. {1,2} with {2,3} gives {1,2,3}.
    /// </summary>
    public static Set Union(ICollection pA, ICollection pB) {
      var result = new Set(pA);
      result.AddRange(pB);
      return result;
    }
    public static Set Intersect(ICollection pA, ICollection pB) {
      var other = new Set(pB);
      var result = new Set();
      // Keeps pA's order and drops duplicates within pA; e.g. {3,1,3} and {1,3} give {3,1}.
      foreach (var item in pA) if (other.Contains(item)) result.Add(item);
      return result;
    }
    public static Set Subtract(ICollection pA, ICollection pB) {
      var other = new Set(pB);
      var result = new Set();
      foreach (var item in pA) if (!other.Contains(item)) result.Add(item);
      return result;
    }

    public void CopyTo(Array pArray, int pIndex) { mItems.CopyTo(pArray, pIndex); }
    public bool IsSynchronized { get { return false; } }
    public object SyncRoot { get { return mItems.SyncRoot; } }
    public IEnumerator GetEnumerator() { return mItems.GetEnumerator(); }

    private readonly Dictionary<object, object> mIndex = new Dictionary<object, object>();
    private readonly ArrayList mItems = new ArrayList();
  }

  /// <summary>
  /// A typed collection without duplicates that keeps the order in which items were first added.
  /// </summary>
  [Serializable]
  public class Set<T> : ICollection<T> {
    public Set() { }
    public Set(IEnumerable<T> pValues) { AddRange(pValues); }

    public bool Add(T pItem) {
      // Unlike the untyped Set, a null item is accepted, because HashSet<T> allows null.
      if (mIndex.Contains(pItem)) return false;
      mIndex.Add(pItem);
      mItems.Add(pItem);
      return true;
    }
    void ICollection<T>.Add(T pItem) { Add(pItem); }
    public void AddRange(IEnumerable<T> pValues) { foreach (var item in pValues) Add(item); }
    public bool Contains(T pItem) { return mIndex.Contains(pItem); }
    public bool Remove(T pItem) {
      if (!mIndex.Remove(pItem)) return false;
      mItems.Remove(pItem);
      return true;
    }
    public void Clear() { mIndex.Clear(); mItems.Clear(); }
    /// <summary>
    /// A read-only view over the live list, not a copy.
    /// </summary>
    public ICollection<T> Items { get { return new ReadOnlyCollection<T>(mItems); } }
    public int Count { get { return mItems.Count; } }
    public bool IsReadOnly { get { return false; } }
    public T[] ToArray() { return mItems.ToArray(); }
    public void CopyTo(T[] pArray, int pIndex) { mItems.CopyTo(pArray, pIndex); }
    public IEnumerator<T> GetEnumerator() { return mItems.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return mItems.GetEnumerator(); }

    private readonly HashSet<T> mIndex = new HashSet<T>();
    private readonly List<T> mItems = new List<T>();
  }
}
