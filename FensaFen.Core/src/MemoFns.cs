using System;
using System.Collections.Generic;

namespace FensaFen.Core {
  /// <summary>
  /// Memoization: wraps a function so that each distinct argument list is computed once and then
  /// served from a thread-safe cache.
  /// </summary>
  public static class MemoFns {

    /// <summary>
    /// Results are keyed by argument equality. Dictionary keys cannot be null, so a null argument
    /// throws ArgumentNullException.
    /// </summary>
    public static Func<A, R> Memoize<A, R>(Func<A, R> fn) {
      var map = new Dictionary<A, R>();
      return a => {
        R value;
        lock (map) {
          if (map.TryGetValue(a, out value)) return value;
        }
        // fn runs outside the lock. Two threads missing the same key may both compute it; the last
        // write wins, and each caller returns its own result. An exception thrown by fn is not
        // cached.
        value = fn(a);
        lock (map) {
          map[a] = value;
        }
        return value;
      };
    }

    public static Func<A1, A2, R> Memoize<A1, A2, R>(Func<A1, A2, R> fn) {
      // Tuples compare item by item, so equal argument lists share one entry, and null items are
      // allowed.
      var memo = Memoize<Tuple<A1, A2>, R>(t => fn(t.Item1, t.Item2));
      return (a1, a2) => memo(Tuple.Create(a1, a2));
    }

    public static Func<A1, A2, A3, R> Memoize<A1, A2, A3, R>(Func<A1, A2, A3, R> fn) {
      var memo = Memoize<Tuple<A1, A2, A3>, R>(t => fn(t.Item1, t.Item2, t.Item3));
      return (a1, a2, a3) => memo(Tuple.Create(a1, a2, a3));
    }

    public static Func<A1, A2, A3, A4, R> Memoize<A1, A2, A3, A4, R>(Func<A1, A2, A3, A4, R> fn) {
      var memo = Memoize<Tuple<A1, A2, A3, A4>, R>(t => fn(t.Item1, t.Item2, t.Item3, t.Item4));
      return (a1, a2, a3, a4) => memo(Tuple.Create(a1, a2, a3, a4));
    }

    public static Func<A1, A2, A3, A4, A5, R> Memoize<A1, A2, A3, A4, A5, R>(Func<A1, A2, A3, A4, A5, R> fn) {
      var memo = Memoize<Tuple<A1, A2, A3, A4, A5>, R>(t => fn(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5));
      return (a1, a2, a3, a4, a5) => memo(Tuple.Create(a1, a2, a3, a4, a5));
    }
  }
}
