using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace FensaFen.Core {
  /// <summary>
  /// Insertion sort is O(n^2), but it keeps equal items in their original order, which List.Sort
  /// does not promise.
  /// </summary>
  internal class StableSortFns {

    //A stable sorting method that does not reorder already sorted items, using insertion sort.

    /// <summary>
    /// Sorts the specified list.
    /// </summary>
    /// <typeparam name="T">the type of list</typeparam>
    /// <param name="list">the list to sort</param>
    /// <param name="direction">the sort direction</param>
    /// <param name="comparison">the comparison</param>
    public static void Sort<T>(IList<T> list, ListSortDirection direction, Comparison<T> comparison) {
      if (list == null)
        throw new ArgumentNullException("list");
      if (comparison == null)
        throw new ArgumentNullException("comparison");

      //number of items in the list to sort
      int n = list.Count;
      //compare operand used for reverse sorting
      int cmp = (direction == ListSortDirection.Descending) ? -1 : 1;

      //bottom up insertion sort
      //perform len-1 passes over the list
      for (int i = 1; i < n; i++) {
        // select current value
        T tmp = list[i];
        // select preceding index
        int k = i - 1;
        //move up all items from j to len-1 where the current item is lesser
        for (; k >= 0 && comparison(list[k], tmp) * cmp > 0; k--) {
          //move items up one slot
          list[k + 1] = list[k];
        }
        //set the item antecessor to where the current value was stored
        list[k + 1] = tmp; //j + 1, because j-- is always executed last	
      }
    }

  }
}
