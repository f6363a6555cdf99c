/*
 * Orders Guids by comparing the bytes from ToByteArray in the fixed priority given by _importance,
 * rather than by Guid's own CompareTo.
 */
using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
  public sealed class SqlServerGuidComparer : IComparer<Guid> {
    public int Compare(Guid x, Guid y) {
      var xBytes = x.ToByteArray();
      var yBytes = y.ToByteArray();

      // The loop walks _importance from the end, so byte 10 is compared first; the first byte that
      // differs decides the result.
      for (var i = _importance.Length - 1; i >= 0; i--) {
        var byteOrderNumber = _importance[i];
        var comparison = xBytes[byteOrderNumber].CompareTo(yBytes[byteOrderNumber]);
        if (comparison != 0)
          return comparison;
      }

      // Reached only when all sixteen bytes match.
      return 0;
    }

    static readonly int[] _importance = { 3, 2, 1, 0, 5, 4, 7, 6, 9, 8, 15, 14, 13, 12, 11, 10 };
  }
}
