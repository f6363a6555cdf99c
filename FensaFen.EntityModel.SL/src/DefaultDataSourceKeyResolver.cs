using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
using FensaFen.Core.Configuration;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Default probed key resolver.
  /// </summary>
  [DefaultExport(typeof(IDataSourceKeyResolver))]
  public class DefaultDataSourceKeyResolver : IDataSourceKeyResolver {

    #region IDataSourceKeyResolver implementation
    /// <summary>
    /// Searches only the keys listed in configuration; the probe order and fallbacks below mean a
    /// key is always returned, never null.
    /// </summary>
    public virtual IDataSourceKey GetKey(String keyName, string keyExtension, Boolean onServer) {
      var matchingKey = FindKey(keyName, keyExtension, onServer, FensaFenConfig.Instance.EdmKeys.Cast<KeyElement>());
      return matchingKey;
    }

    #endregion


    private static IDataSourceKey FindKey(String keyName, string keyExtension, Boolean onServer, IEnumerable<KeyElement> keys) {

      // The dictionary's insertion order is relied on as probe order, so the strictest name is
      // tried first.
      var orderedProbes = GetKeyNameProbeOrder(keyName, keyExtension);

      IDataSourceKey matchingKey = null;
      foreach (var probe in orderedProbes) {
        var matchKeyName = probe.Key;
        var compareFunc = probe.Value;

        matchingKey = FindKeyInConfig(matchKeyName, compareFunc, onServer, keys);
        if (matchingKey != null) {
          return matchingKey;
        }
      }

      // try to assume EDM
      if (matchingKey == null) {
        // Reached only if every probe came back null; uses the first (strict) probe name, which
        // includes the extension when one is given.
        matchingKey = CreateKey(orderedProbes.First().Key, orderedProbes.First().Value, onServer);
      }

      return matchingKey;
    }

    private static IDataSourceKey FindKeyInConfig(string matchKeyName, Func<string, string, Boolean> compareFunc, Boolean onServer, IEnumerable<KeyElement> keys) {
      // An empty key list returns early instead of scanning.
      if (keys.Count() == 0) return null;

      var matchingPKey = keys.FirstOrDefault(k => compareFunc(k.Name, matchKeyName));
      if (matchingPKey != null) {
        // Only EdmKeyElement entries convert; any other matching element yields null, which then
        // falls through to the next probe.
        return ToDataSourceKey(matchingPKey, onServer);
      }
      return null;
    }

    private static IDataSourceKey CreateKey(string matchKeyName, Func<string, string, Boolean> compareFunc, Boolean onServer) {
      return CreateEdmKey(matchKeyName, compareFunc, onServer);
    }

    private static IDataSourceKey CreateEdmKey(string matchKeyName, Func<String, String, Boolean> compareFunc, Boolean onServer) {
      return new ClientEdmKey(matchKeyName, String.Empty);
    }

    /// <summary>
    /// Returns a ordered dictionary of keyName strings to probe for. The order or 
    /// keyNames is 
    /// exact match eith ext separator
    /// startsWith 
    /// exact match without ext separator
    /// </summary>
    private static Dictionary<String, Func<string, string, bool>> GetKeyNameProbeOrder(String keyName, string keyExtension) {
      var orderedProbes = new Dictionary<String, Func<string, string, bool>>();

      // build a strict match first
      var strictKeyName = keyName.ToUpper();
      // if we have an extension, append it with '_'
      if (!String.IsNullOrEmpty(keyExtension)) {
        // Example: name "Default" with extension "Test" gives the strict probe "DEFAULT_TEST".
        strictKeyName = strictKeyName + '_' + keyExtension.ToUpper();
      }
      orderedProbes.Add(strictKeyName, (s1, s2) => String.Compare(s1, s2, StringComparison.OrdinalIgnoreCase) == 0);

      // then a loose match where the key starts with name and extension with '_' delimiter
      var startsWithKeyName = strictKeyName + '_';
      // The stored name is passed first, so "DEFAULT_TEST_2" matches the probe "DEFAULT_TEST_".
      orderedProbes.Add(startsWithKeyName, (s1, s2) => s1.StartsWith(s2, StringComparison.OrdinalIgnoreCase));

      // then really a loose match
      if (!String.IsNullOrEmpty(keyExtension)) {
        keyName = keyName.ToUpper();
        // Added only with an extension; without one this would repeat the strict name and Add
        // would throw on the duplicate key.
        orderedProbes.Add(keyName, (s1, s2) => String.Compare(s1, s2, StringComparison.OrdinalIgnoreCase) == 0);
      }

      return orderedProbes;
    }

    private static IDataSourceKey ToDataSourceKey(KeyElement pKey, bool onServer) {
      if (pKey is EdmKeyElement) {
        return ToDataSourceKey((EdmKeyElement)pKey, onServer);
      } else {
        return null;
      }
    }
    internal static IDataSourceKey ToServerKey(IDataSourceKey key) {

      if (key is ClientEdmKey) {
        var ckey = key as ClientEdmKey;

        var asm = InternalFns.GetFensaFenAssembly("FensaFen.EntityModel.Edm", true);
        var type = asm.GetType("FensaFen.EntityModel.Edm.EdmKey");
        // Loaded by name so this assembly needs no compile-time reference to the server-only Edm
        // assembly; the client key is passed to its constructor.
        return (IDataSourceKey)Activator.CreateInstance(type, new Object[] { ckey });

      }
      return key;
    }

    private static IDataSourceKey ToDataSourceKey(EdmKeyElement pXmlEdmKey, bool onServer) {
      // Client keys stay as ClientEdmKey; only the server builds the Edm type.
      if (!onServer) {
        // keep config on client as ClientEdmKey
        return new ClientEdmKey(pXmlEdmKey);
      }

      var asm = InternalFns.GetFensaFenAssembly("FensaFen.EntityModel.Edm", true);
      var type = asm.GetType("FensaFen.EntityModel.Edm.EdmKey");

      return (IDataSourceKey)Activator.CreateInstance(type, new Object[] { pXmlEdmKey });
    }
  }
}
