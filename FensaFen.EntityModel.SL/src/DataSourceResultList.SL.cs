/*
 * A list of query results that also presents itself as an ordered sequence, so LINQ ThenBy calls
 * can chain on it. It serializes its items through an internal List member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ComponentModel.DataAnnotations;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  public class DataSourceResultList<T> : List<T>, IOrderedEnumerable<T> {
    public DataSourceResultList() {
    }
    public DataSourceResultList(IEnumerable enumerable)
      : base(enumerable.Cast<T>()) {
    }
    /// <summary>
    /// The getter returns the list itself. On deserialization the setter appends, so items already
    /// present stay first and the incoming ones follow them.
    /// </summary>
    [DataMember]
    internal List<T> List {
      get {
        return this;
      }
      set {
        // The setter takes the incoming list's items into this list.
        this.AddRange(value);
      }
    }
    /// <summary>
    /// Sorts this list by the given key and comparer in the direction chosen by descending. The
    /// result is a new ordered sequence from the standard LINQ operators.
    /// </summary>
    IOrderedEnumerable<T> IOrderedEnumerable<T>.CreateOrderedEnumerable<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer, bool descending) {
      if (descending) {
        return this.OrderByDescending(keySelector, comparer);
      } else {
        return this.OrderBy(keySelector, comparer);
      }
    }
    /// <summary>
    /// Both enumerators come straight from List&lt;T&gt;, so changing the list during enumeration
    /// throws as it does for any List&lt;T&gt;.
    /// </summary>
    IEnumerator<T> IEnumerable<T>.GetEnumerator() {
      return base.GetEnumerator();
    }
    IEnumerator IEnumerable.GetEnumerator() {
      return base.GetEnumerator();
    }
  }
}
