using System;
using System.Collections.Specialized;

namespace FensaFen.Util {
  /// <summary>
  /// A hash map that keeps its entries in insertion order; the indexer answers null for a missing key.
  /// </summary>
  [Serializable]
  public class OrderedHashMap : OrderedDictionary {
    public bool ContainsKey(object pKey) { return Contains(pKey); }
  }
}
