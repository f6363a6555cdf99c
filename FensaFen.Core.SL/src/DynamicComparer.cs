using System;
using System.Collections.Generic;

namespace FensaFen.Core {
  /// <summary>
  /// A comparer that is equivalent to the identity operator (<code>==</code>)
  /// on a resolved value
  /// </summary>
  public class DynamicComparer<T, TResult> : IEqualityComparer<T> {
    private readonly Func<T, TResult> _selector;

    /// <summary>
    /// Constructor taking the selector of the compared value
    /// </summary>
    /// <param name="selector"></param>
    public DynamicComparer(Func<T, TResult> selector) {
      _selector = selector;
    }

    #region IEqualityComparer<T> Members
    /// <summary>
    /// Logic for being "equal" or not
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>
    public bool Equals(T x, T y) {
      TResult selectorValueX = _selector.Invoke(x);
      TResult selectorValueY = _selector.Invoke(y);
      // Items count as equal when their selected values are equal under the default comparer for
      // TResult, whatever the items themselves are.
      return EqualityComparer<TResult>.Default.Equals(selectorValueX, selectorValueY);
    }

    /// <summary>
    /// Acquisition of a hash code
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public int GetHashCode(T obj) {
      TResult selectorValue = _selector.Invoke(obj);
      // A null selected value hashes to 0, so this never throws on null and two nulls (equal under
      // the default comparer) share a hash.
      return selectorValue == null ? 0 : selectorValue.GetHashCode();
    }
    #endregion
  }
}
