using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A comparer for GUIDs that emulates the way Microsoft SQL Server orders uniqueidentifier values.
  /// The bytes of each GUID are compared in order of their significance to the database engine,
  /// which differs from the storage byte order.
  /// </summary>
  public sealed class SqlServerGuidComparer : IComparer<Guid> {

    /// <summary>
    /// One entry for each of the 16 bytes from ToByteArray; the last entry names the most
    /// significant byte.
    /// </summary>
    private static readonly int[] _importance = new[] { 3, 2, 1, 0, 5, 4, 7, 6, 9, 8, 15, 14, 13, 12, 11, 10 };

    /// <summary>
    /// Compares two GUIDs in SQL Server sort order.
    /// </summary>
    /// <param name="x">The first GUID for comparison (LHS)</param>
    /// <param name="y">The second GUID for comparison (RHS)</param>
    /// <returns>less than zero if x less-then y, 0 if x equals y, and greater than zero if x greater than y</returns>
    public int Compare(Guid x, Guid y)
    {
      var xx = x.ToByteArray(); var yy = y.ToByteArray();
      // The table is read from its end, and the first byte pair that differs decides; bytes
      // compare as unsigned values, and equal GUIDs return 0.
      for (var i = _importance.Length - 1; i >= 0; i--)
      {
        var j = _importance[i];
        var c = xx[j].CompareTo(yy[j]);
        if (c != 0) return c;
      }
      return 0;
    }
  }
}
