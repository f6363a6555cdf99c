/*
 * Compares column values for sorting in either direction through the two shared instances, and
 * places DBNull before every other value when ascending.
 */
using System;
using System.ComponentModel;
using System.Collections;

namespace FensaFen.Rdb {
  public class RdbValueComparer: IComparer {
    public static readonly RdbValueComparer Ascending
      = new RdbValueComparer(ListSortDirection.Ascending);

    public static readonly RdbValueComparer Descending
      = new RdbValueComparer(ListSortDirection.Descending);

    private ListSortDirection mSortDirection;

    public ListSortDirection SortDirection { get { return mSortDirection; } }

    private int mFactor;

    private RdbValueComparer(ListSortDirection pSortDirection) {
      mSortDirection = pSortDirection;
      // The factor negates every result, so descending order is ascending order reversed.
      mFactor = (mSortDirection == ListSortDirection.Ascending) ? 1 : -1;
    }

    public int Compare(object pObject1, object pObject2) {
      if (pObject1 == DBNull.Value && pObject2 == DBNull.Value) return 0;
      // E.g. DBNull against 5 gives -1 ascending and 1 descending, so nulls come first or last.
      if (pObject1 == DBNull.Value) return -1 * mFactor;
      if (pObject2 == DBNull.Value) return mFactor;
      IComparable comparable1 = pObject1 as IComparable;
      // A first value that is not IComparable, including a C# null, makes the pair compare as
      // equal.
      if (comparable1 != null) return mFactor * comparable1.CompareTo(pObject2);
      // If we've reached this far then there is nothing to compare
      return 0;
    }
  }
}
