using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FensaFen.Core {
  /// <summary>
  /// Extension methods on sequences.
  /// </summary>
  public static class EnumerableFns {

    /// <summary>
    /// Runs the action on each item.
    /// </summary>
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action) {
      foreach (var item in items) {
        action(item);
      }
    }

    /// <summary>
    /// Runs the action on each item and its index.
    /// </summary>
    public static void ForEach<T>(this IEnumerable<T> items, Action<T, int> action) {
      var i = 0;
      foreach (var item in items) {
        action(item, i++);
      }
    }

    /// <summary>
    /// Runs the action on each item of an untyped sequence.
    /// </summary>
    public static void ForEach(this IEnumerable items, Action<object> action) {
      foreach (var item in items) {
        action(item);
      }
    }

    /// <summary>
    /// The items' strings joined by the separator (a null item gives an empty string).
    /// </summary>
    public static string ToAggregateString<T>(this IEnumerable<T> items, string separator) {
      var sb = new StringBuilder();
      var first = true;
      foreach (var item in items) {
        if (!first) sb.Append(separator);
        sb.Append(item == null ? string.Empty : item.ToString());
        first = false;
      }
      return sb.ToString();
    }

    /// <summary>
    /// The items' strings joined by the separator.
    /// </summary>
    public static string ToAggregateString(this IEnumerable items, string separator) {
      return items.Cast<object>().ToAggregateString(separator);
    }

    /// <summary>
    /// A hash code built from the hash codes of all items, in order.
    /// </summary>
    public static int GetAggregateHashCode<T>(this IEnumerable<T> items) {
      var hash = 17;
      if (items == null) return hash;
      foreach (var item in items) {
        hash = unchecked(hash * 31 + (item == null ? 0 : item.GetHashCode()));
      }
      return hash;
    }

    /// <summary>
    /// The sequence followed by the given items.
    /// </summary>
    public static IEnumerable<T> Concat<T>(this IEnumerable<T> items, params T[] moreItems) {
      return Enumerable.Concat(items, moreItems);
    }

    /// <summary>
    /// A sequence holding the item the given number of times.
    /// </summary>
    public static IEnumerable<T> Repeat<T>(this T item, int count) {
      return Enumerable.Repeat(item, count);
    }
  }
}
