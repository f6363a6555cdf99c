using System;
using System.Collections.Generic;

namespace FensaFen.VisualStudio.OM.CodeGenerator {
  /// <summary>
  /// Sequence helpers used by the templates.
  /// </summary>
  internal static class EnumerableExtensions {

    /// <summary>Index of the first item that passes the test, or -1.</summary>
    public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate) {
      var index = 0;
      foreach (var item in items) {
        if (predicate(item)) return index;
        index++;
      }
      return -1;
    }
  }
}
