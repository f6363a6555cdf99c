/*
 * Sorts a list in place with an insertion sort, which keeps equal elements in their original
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FensaFen.Core {

  internal class StableSortFns {

    /// <summary>
    /// Implementation of stable sort that works over any PCL profile
    /// </summary>
    public static void Sort<T>(IList<T> list, ListSortDirection direction, Comparison<T> comparison) {
      if (list == null) {
        throw new ArgumentNullException("list");
      }

      if (comparison == null) {
        throw new ArgumentNullException("comparison");
      }

      int n = list.Count;
      int directionResult = direction == ListSortDirection.Descending ? -1 : 1;
      for (int j = 1; j < n; j++) {
        T key = list[j];

        int i = j - 1;
        // Only elements that compare strictly after the key are shifted, so equal ones stay ahead
        // of it; Descending flips the sign. Example: Orders 2,1a,1b become 1a,1b,2.
        while (i >= 0 && comparison(list[i], key) * directionResult > 0) {
          list[i + 1] = list[i];
          i--;
        }
        list[i + 1] = key;
      }
    }
  }
}
