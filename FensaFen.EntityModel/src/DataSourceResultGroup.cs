/*
 * Holds one keyed group of query results and is filled after construction through the non-generic
 * IDataSourceResultGroup.Initialize. When the key or element type is anonymous and the incoming
 * values are not already of that type, raw object arrays are turned into instances through
 * AnonymousFns before being stored.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  [DataContract]
  public class DataSourceResultGroup<TKey, TElement> : List<TElement>, IGrouping<TKey, TElement>, IDataSourceResultGroup {

    public DataSourceResultGroup() { }

    [DataMember]
    public TKey Key { get; internal set; }

    void IDataSourceResultGroup.Initialize(object key, IEnumerable elements) {
      // Expect key to be enumerable type, elements to be enumerable

      if (!(key is TKey) && AnonymousFns.IsAnonymousType(typeof(TKey), true)) {
        // Key must arrive as an object[] of constructor values here; any other non-TKey value
        // makes the cast throw.
        Key = (TKey)AnonymousFns.Construct(typeof(TKey), (object[])key);
      } else {
        Key = (TKey)key;
      }

      // Need to test elements COMPLETELY for anonymous types
      if (AnonymousFns.IsAnonymousType(typeof(TElement), true)
        && TypeFns.GetElementType(elements.GetType()) != typeof(TElement)) {
        // Each element must be an object[]; the Cast throws during enumeration otherwise.
        var result = AnonymousFns.ConstructMany(typeof(TElement), elements.Cast<object[]>());
        AddRange(result.Cast<TElement>());
      } else {
        AddRange(elements.Cast<TElement>());
      }

    }
  }


}
