using System;
using System.Collections.Generic;

namespace FensaFen.Core {

  /// <summary>
  /// Shims for using dynamic lambda selectors as <see cref="IEqualityComparer{T}"/> on collection constructors such as Dictionary, HashSet, etc.
  /// </summary>
  /// <typeparam name="T">Type of the object to compare</typeparam>
  /// <typeparam name="TResult">Type of the comparison value</typeparam>
  public class DynamicComparer<T, TResult> : IEqualityComparer<T> {
    /// <summary>
    /// Both equality and hashing go only through this selector, so two items are equal exactly when
    /// their selected values are equal, and equal items get the same hash.
    /// </summary>
    private readonly Func<T, TResult> _selector;

    /// <summary>
    /// Construct this property selector from a dynamic expression.
    /// </summary>
    /// <param name="selector">Func used to generate the comparer's comparison value</param>
    public DynamicComparer(Func<T, TResult> selector) {
      _selector = selector;
    }

    /// <summary>
    /// Returns whether this value x is equal to value y according to this 
    /// comparer's comparison criteria.
    /// </summary>
    /// <param name="x">Left hand side of equality operation</param>
    /// <param name="y">Right hand side of equality operation</param>
    /// <returns>x == y</returns>
    public bool Equals(T x, T y) {
      // The selector runs once for each side on every comparison, so a costly selector is paid for
      // on each lookup.
      var xValue = _selector(x);
      var yValue = _selector(y);
      // Selected values are compared with the default comparer, which also handles null values.
      return EqualityComparer<TResult>.Default.Equals(xValue, yValue);
    }

    /// <summary>
    /// Returns the hashcode for this object instance.
    /// </summary>
    /// <param name="obj">Instance whose hashcode wil be returned</param>
    /// <returns>Integer calculated using the comparison logic</returns>
    public int GetHashCode(T obj) {
      // A null selected value hashes to 0 through the default comparer, like Equals above.
      return EqualityComparer<TResult>.Default.GetHashCode(_selector(obj));
    }
  }
}
