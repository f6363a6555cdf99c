/*
 * A List that also reports itself as an IOrderedEnumerable, so LINQ ThenBy calls can be applied to
 * it. The internal List property is what data contract serialization sees: reading it returns the
 * instance itself, and writing it appends the items, so deserialization refills the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  public class DataSourceResultList<T> : List<T>, IOrderedEnumerable<T> {

    public DataSourceResultList() { }

    public DataSourceResultList(IEnumerable enumerable)
      : base(enumerable.Cast<T>()) {
    }

    // for data contract serialization
    [DataMember]
    internal List<T> List {
      get { return this; }
      // The setter appends the incoming list's items to this instance.
      set { this.AddRange(value); }
    }

    /// <summary>
    /// ThenBy sorts the whole list by the new key alone. Because OrderBy is stable, items with
    /// equal keys keep their current list order.
    /// </summary>
    IOrderedEnumerable<T> IOrderedEnumerable<T>.CreateOrderedEnumerable<TKey>(
      Func<T, TKey> keySelector, IComparer<TKey> comparer, bool descending) {
      return descending
        ? this.OrderByDescending(keySelector, comparer)
        : this.OrderBy(keySelector, comparer);
    }

    #region IEnumerable members
    /// <summary>
    /// Both explicit implementations hand back List&lt;T&gt;'s own enumerator.
    /// </summary>
    IEnumerator<T> IEnumerable<T>.GetEnumerator() {
      return GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }
    #endregion
  }

}
