using System;
using System.Collections.Generic;

namespace FensaFen.Util {
  /// <summary>
  /// Two values held together; equal when both parts are equal, so it serves as a dictionary key.
  /// </summary>
  [Serializable]
  public class Pair<T1, T2> {
    public Pair(T1 pFirst, T2 pSecond) {
      First = pFirst;
      Second = pSecond;
    }
    public T1 First { get; set; }
    public T2 Second { get; set; }

    public override bool Equals(object pObject) {
      var other = pObject as Pair<T1, T2>;
      if (other == null) return false;
      return EqualityComparer<T1>.Default.Equals(First, other.First) && EqualityComparer<T2>.Default.Equals(Second, other.Second);
    }
    public override int GetHashCode() {
      return (First == null ? 0 : First.GetHashCode()) ^ (Second == null ? 0 : Second.GetHashCode() * 397);
    }
    public override string ToString() { return "(" + First + ", " + Second + ")"; }

    /// <summary>Orders pairs by their second part.</summary>
    public class T2Comparer : IComparer<Pair<T1, T2>> {
      public int Compare(Pair<T1, T2> pA, Pair<T1, T2> pB) {
        return Comparer<T2>.Default.Compare(pA.Second, pB.Second);
      }
    }
  }
}
