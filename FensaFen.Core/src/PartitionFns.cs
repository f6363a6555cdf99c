using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.Core {
  /// <summary>
  /// Splitting a sequence into batches.
  /// </summary>
  public static class PartitionFns {

    /// <summary>
    /// Splits a sequence into consecutive batches of at most <paramref name="size"/> items (the last
    /// batch may be smaller); an empty sequence gives no batch.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> items, int size) {
      if (size <= 0) throw new ArgumentOutOfRangeException("size");
      var batch = new List<T>(size);
      foreach (var item in items) {
        batch.Add(item);
        if (batch.Count == size) {
          yield return batch;
          batch = new List<T>(size);
        }
      }
      if (batch.Count > 0) yield return batch;
    }
  }
}
