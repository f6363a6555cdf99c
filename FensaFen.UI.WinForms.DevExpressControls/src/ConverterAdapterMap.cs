/*
 * Keeps one static map from a repository item to its GridConverterEventAdapter, so every caller
 * adds, looks up and removes adapters in the same shared dictionary, keyed by the item's identity
 * hash.
 */
#region Using

using DevExpress.XtraEditors.Repository;
using FensaFen.Util;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {
  internal class ConverterAdapterMap {

    private static WeakRefDictionary<int, GridConverterEventAdapter> msInnerMap;
    
    static ConverterAdapterMap() {
      msInnerMap = new WeakRefDictionary<int, GridConverterEventAdapter>();
    }

    public static void AddOrReplace(RepositoryItem key, GridConverterEventAdapter value) {
      int uniqueKey = GetUniqueHash(key);
      // Assigning through the indexer overwrites any adapter already stored for this item.
      msInnerMap[uniqueKey] = value;
    }

    public static bool TryGetValue(RepositoryItem key, out GridConverterEventAdapter value) {
      int uniqueKey = GetUniqueHash(key);
      return msInnerMap.TryGetValue(uniqueKey, out value);
    }

    public static bool Remove(RepositoryItem key) {
      int uniqueKey = GetUniqueHash(key);
      return msInnerMap.Remove(uniqueKey);
    }

    /// <summary>
    /// RuntimeHelpers.GetHashCode ignores any GetHashCode override and works from object identity.
    /// </summary>
    private static int GetUniqueHash(object obj) {
      return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }
  }
}
