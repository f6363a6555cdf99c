using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace FensaFen.Util {
  /// <summary>
  /// Helpers that compare, hash, print and convert collections item by item.
  /// </summary>
  public static class CollectionFns {

    /// <summary>Two collections are equal when they hold equal items in the same order; other values compare with Equals.</summary>
    public static new bool Equals(object pA, object pB) {
      if (ReferenceEquals(pA, pB)) return true;
      if (pA == null || pB == null) return false;
      if (pA is string || !(pA is IEnumerable) || !(pB is IEnumerable)) return pA.Equals(pB);
      var e1 = ((IEnumerable)pA).GetEnumerator();
      var e2 = ((IEnumerable)pB).GetEnumerator();
      while (true) {
        var more1 = e1.MoveNext();
        var more2 = e2.MoveNext();
        if (more1 != more2) return false;
        if (!more1) return true;
        if (!Equals(e1.Current, e2.Current)) return false;
      }
    }

    /// <summary>A hash built from the items, consistent with <see cref="Equals(object,object)"/>.</summary>
    public static int GetHashCode(object pValue) {
      if (pValue == null) return 0;
      if (pValue is string || !(pValue is IEnumerable)) return pValue.GetHashCode();
      var hash = 17;
      foreach (var item in (IEnumerable)pValue) {
        hash = hash * 31 + GetHashCode(item);
      }
      return hash;
    }

    /// <summary>The items' text joined by the separator.</summary>
    public static string ToString(IEnumerable pValues, string pSeparator) {
      if (pValues == null) return String.Empty;
      var sb = new StringBuilder();
      foreach (var item in pValues) {
        if (sb.Length > 0) sb.Append(pSeparator);
        sb.Append(item == null ? "null" : item.ToString());
      }
      return sb.ToString();
    }

    /// <summary>The items copied into a new array of the given element type.</summary>
    public static Array ToArray(IEnumerable pValues, Type pElementType) {
      var list = new ArrayList();
      foreach (var item in pValues) list.Add(item);
      return list.ToArray(pElementType);
    }

    public static List<T> ToList<T>(IEnumerable pValues) {
      var result = new List<T>();
      foreach (T item in pValues) result.Add(item);
      return result;
    }

    /// <summary>The first item, or null when there is none.</summary>
    public static object GetFirst(IEnumerable pValues) {
      if (pValues == null) return null;
      foreach (var item in pValues) return item;
      return null;
    }

    /// <summary>Splits the items into lists of the same runtime type, in the order each type is first met.</summary>
    public static IEnumerable<IList> PartitionByType(IEnumerable pValues) {
      var map = new OrderedHashMap();
      foreach (var item in pValues) {
        var type = item == null ? typeof(object) : item.GetType();
        var list = (IList)map[type];
        if (list == null) {
          list = new ArrayList();
          map.Add(type, list);
        }
        list.Add(item);
      }
      foreach (IList list in map.Values) yield return list;
    }
  }

  /// <summary>
  /// Helpers that filter and convert sequences.
  /// </summary>
  public static class FilterFns {

    /// <summary>The converted items; with <paramref name="pIncludeNulls"/> false, null results are left out.</summary>
    public static List<U> Convert<T, U>(IEnumerable pValues, Converter<T, U> pConverter, bool pIncludeNulls) {
      var result = new List<U>();
      foreach (T item in pValues) {
        var value = pConverter(item);
        if (value == null && !pIncludeNulls) continue;
        result.Add(value);
      }
      return result;
    }

    public static List<T> Include<T>(IEnumerable pValues, Predicate<T> pPredicate) {
      var result = new List<T>();
      foreach (T item in pValues) {
        if (pPredicate(item)) result.Add(item);
      }
      return result;
    }
  }

  /// <summary>
  /// Enumerates a snapshot of a collection, so the collection may be changed while it is iterated.
  /// </summary>
  public class IterIsolate : IEnumerable {
    public IterIsolate(IEnumerable pValues) {
      mItems = new ArrayList();
      if (pValues != null) foreach (var item in pValues) mItems.Add(item);
    }
    public IEnumerator GetEnumerator() { return mItems.GetEnumerator(); }
    protected ArrayList mItems;
  }

  /// <summary>
  /// Enumerates a snapshot of a collection in reverse order.
  /// </summary>
  public class IterReverse : IterIsolate {
    public IterReverse(IEnumerable pValues) : base(pValues) { mItems.Reverse(); }
  }

  /// <summary>
  /// Enumerates a sorted snapshot of a collection (default comparer unless one is given).
  /// </summary>
  public class IterSort : IterIsolate {
    public IterSort(IEnumerable pValues) : this(pValues, null) { }
    public IterSort(IEnumerable pValues, IComparer pComparer) : base(pValues) { mItems.Sort(pComparer); }
  }
}
