/*
 * A serializable grouping that is both a list of elements and a key. It is filled through its
 * explicit Initialize method rather than a constructor.
 */
using System.Collections;
using System.Collections.Generic;
using FensaFen.Core;
using System.Linq;
using System.Runtime.Serialization;
using System;

namespace FensaFen.EntityModel {
  [DataContract]
  public class DataSourceResultGroup<TKey, TElement> : List<TElement>, IGrouping<TKey, TElement>, IDataSourceResultGroup {
    public DataSourceResultGroup() {
    }
    [DataMember]
    public TKey Key { get; internal set; }
    void IDataSourceResultGroup.Initialize(object key, IEnumerable elements) {
      // A key of the wrong type throws InvalidCastException here, before any elements are added.
      this.Key = (TKey) key;
      // When TElement is anonymous and the incoming sequence's element type differs from it, each
      // item is read as an object array. The arrays go to AnonymousFns.ConstructMany, whose output
      // is cast to TElement. Otherwise items are cast directly.
      if (AnonymousFns.IsAnonymousType(typeof(TElement), true) && TypeFns.GetElementType(elements.GetType()) != typeof(TElement)) {
        var elementsExp = AnonymousFns.ConstructMany(typeof(TElement), elements.Cast<Object[]>());
        AddRange(elementsExp.Cast<TElement>());
      } else {
        AddRange(elements.Cast<TElement>());
      }
    }
  }
}
