using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;
using FensaFen.Core;
using FensaFen.Core.Configuration;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Default service for resolving "named" data source keys.
  /// </summary>
  /// <remarks>
  /// This class represents the core implementation of the <see cref="IDataSourceKeyResolver"/> interface.
  /// The <see cref="GetKey"/> method examines the values in the FensaFen entityModel Configuration "keys" section
  /// in the application or web.Config file, then in the local ConnectionString collection, and searches for a key entry
  /// that matches the specified key name. If no key matching the <paramref name="keyName"/> is located and present
  /// within the Configuration, an exact name match is attempted.
  /// </remarks>
  /// <seealso cref="IDataSourceKeyResolver.GetKey"/>
  [DefaultExport(typeof(IDataSourceKeyResolver))]
  public class DefaultDataSourceKeyResolver : IDataSourceKeyResolver {

    /// <summary>
    /// Locates the specified key and any optional extension and create 
    /// this key object.
    /// </summary>
    /// <param name="keyName">The key name.</param>
    /// <param name="keyExtension">The key Extension.</param>
    /// <param name="onServer">Whether the key will be used on the server.</param>
    /// <returns>A <see cref="IDataSourceKey" />.</returns>
    public virtual IDataSourceKey GetKey(string keyName, string keyExtension, bool onServer) {

      var key = FindKey(keyName, keyExtension, onServer,
        FensaFenConfig.Instance.EdmKeys.Cast<KeyElement>());
      return key;
    }

    private static IDataSourceKey FindKey(string keyName, string keyExtension, bool onServer,
      IEnumerable<KeyElement> keys) {
      // Probes run in insertion order: "name_ext" exact, then any name starting with "name_ext_",
      // then plain "name" exact only when an extension was given. For "Orders" and "Dev" that is
      // "Orders_Dev", "Orders_Dev_", "Orders". Without an extension it is "Orders", then
      // "Orders_".
      var keyNameProbeOrder = GetKeyNameProbeOrder(keyName, keyExtension);
      IDataSourceKey result = null;

      // For each probe name the configured keys are tried before connection strings, and the loop
      // stops at the first hit. So a later, less specific probe never overrides an earlier match.
      foreach (var kvp in keyNameProbeOrder) {
        var probeName = kvp.Key;
        var compareFunc = kvp.Value;
        result = FindKeyInConfig(probeName, compareFunc, onServer, keys);
        if (result == null)
          result = CreateKey(probeName, compareFunc, onServer);
        if (result != null) break;
      }

      // create a default key
      // note: this might be valid if the client is using an id-only DataService
      if (result == null) {
        // The fallback key takes the first probe name (keyName plus any extension) with an empty
        // connection string. The method therefore never returns null.
        result = new ClientEdmKey(keyNameProbeOrder.First().Key, String.Empty);
      }
      return result;
    }

    private static IDataSourceKey FindKeyInConfig(string matchKeyName, Func<string, string, bool> compareFunc,
                                                  bool onServer, IEnumerable<KeyElement> keys) {
      // An empty keys section yields null, so the caller goes on to the connectionStrings lookup
      // for the same probe name.
      if (keys.Count() == 0) {
        return null;
      }

      // When several entries satisfy a StartsWith probe, the first one in configuration order
      // wins.
      var pKey = keys.FirstOrDefault(k => compareFunc(k.Name, matchKeyName));
      if (pKey != null) {
        return ToDataSourceKey(pKey, onServer);
      }
      return null;
    }

    private static IDataSourceKey CreateKey(string matchKeyName, Func<string, string, bool> compareFunc,
                                            bool onServer) {
      return CreateEdmKey(matchKeyName, compareFunc, onServer);
    }

    private static IDataSourceKey CreateEdmKey(string matchKeyName, Func<string, string, bool> compareFunc,
                                               bool onServer) {
      // is this name in the connectionStrings section of the config file
      var config = FensaFenConfig.Instance.Configuration;
      // With no configuration loaded, connection strings cannot be searched, and the probe is
      // treated as a miss.
      if (config == null) {
        return null;
      }
      var appConnections =
        config.ConnectionStrings.ConnectionStrings.Cast<ConnectionStringSettings>();
      var csSetting = appConnections.FirstOrDefault(s => compareFunc(s.Name, matchKeyName));
      if (csSetting != null) {
        // The key takes the setting's own name rather than the probe name, so a prefix match keeps
        // the full configured name.
        return new ClientEdmKey(csSetting.Name, csSetting.ConnectionString);
      }
      else {
        return null;
      }
    }

    private static Dictionary<string, Func<string, string, bool>> GetKeyNameProbeOrder(string keyName,
                                                                                       string keyExtension) {
      var result = new Dictionary<string, Func<string, string, bool>>();
      var key = keyName;
      if (!string.IsNullOrEmpty(keyExtension)) {
        // The caller's name and extension are joined with an underscore, e.g. "Orders" and "Dev"
        // give "Orders_Dev".
        key = key + "_" + keyExtension; // Rfilter = rowFilter_keyExtension
      }

      // Exact match Rfilter
      result.Add(key, (s1, s2) => String.Compare(s1, s2, StringComparison.OrdinalIgnoreCase) == 0);

      // StartsWith Rfilter_
      var keyAndTrailer = key + "_";
      // The trailing underscore means "Orders_Dev_East" matches but "Orders_Development" does not.
      result.Add(keyAndTrailer, (s1, s2) => s1.StartsWith(s2, StringComparison.OrdinalIgnoreCase));

      // Exact match rowFilter
      if (!string.IsNullOrEmpty(keyExtension)) {
        // Fallback to the bare name happens only when an extension was given; otherwise this key
        // would repeat the first entry and Add would throw.
        result.Add(keyName, (s1, s2) => String.Compare(s1, s2, StringComparison.OrdinalIgnoreCase) == 0);
      }

      return result;
    }

    private static IDataSourceKey ToDataSourceKey(KeyElement pKey, bool onServer) {
      // Key elements of any other type are not converted, so they count as a miss.
      if (pKey is EdmKeyElement) {
        return ToDataSourceKey((EdmKeyElement)pKey, onServer);
      }
      else {
        return null;
      }
    }

    internal static IDataSourceKey ToServerKey(IDataSourceKey key) {
      // Already a Server Key?
      var clientKey = key as ClientEdmKey;
      // A key that is not a ClientEdmKey is treated as a server key already and is returned
      // unchanged.
      if (clientKey == null) return key;

      string keyTypeName = null;
      // A connection string mentioning "metadata" anywhere, in any case, selects the Edm server
      // key; any other string selects the Db server key.
      if (clientKey.ConnectionString.IndexOf("metadata", StringComparison.OrdinalIgnoreCase) >= 0) {
        keyTypeName = "FensaFen.EntityModel.Edm.EdmKey";
      }
      else {
        keyTypeName = "FensaFen.EntityModel.Edm.DbKey";
      }
      var ass = InternalFns.GetFensaFenAssembly("FensaFen.EntityModel.Edm", true);
      var type = ass.GetType(keyTypeName);
      // The server key type is created by reflection and is expected to have a constructor taking
      // the client key.
      var serverKey = (IDataSourceKey)Activator.CreateInstance(type, new Object[] { clientKey });
      return serverKey;
    }

    private static IDataSourceKey ToDataSourceKey(EdmKeyElement pXmlEdmKey, bool onServer) {
      IDataSourceKey clientKey = new ClientEdmKey(pXmlEdmKey);
      // Client callers get the plain client key; only server-side use converts it.
      if (!onServer) return clientKey;
      return ToServerKey(clientKey);
    }
  }
}
