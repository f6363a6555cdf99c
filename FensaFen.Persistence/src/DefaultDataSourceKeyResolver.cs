/*
 * Resolves a data source key name plus an optional extension to a configured key, searching
 * relational database (RDB) keys from FensaFenConfig first and web service (WS) keys only if none
 * matches. Both searches compare names case-insensitively by upper-casing them, and try an exact
 * name, then a name prefix, then the bare name. A matched config entry becomes an IDataSourceKey
 * through reflection, so this assembly needs no compile-time reference to the RDB or WS
 * assemblies.
 */
using FensaFen.Util;
using System;

namespace FensaFen.Persistence {
  public class DefaultDataSourceKeyResolver : IDataSourceKeyResolver {

    public static DefaultDataSourceKeyResolver Instance = new DefaultDataSourceKeyResolver();

    public virtual IDataSourceKey GetKey(string pKeyName, string pKeyExtension) {

      // An RDB key wins over a WS key that matches the same name.
      IDataSourceKey key = FindRdbKey(pKeyName, pKeyExtension);
      if (key == null) {
        key = FindWsKey(pKeyName, pKeyExtension);
      }
      
      return key;
    }

    private static IDataSourceKey FindRdbKey(string pKeyName, string pKeyExtension) {
      var keys = FensaFenConfig.Instance.RdbKeys;
      string sKeyName = pKeyName.ToUpper();
      // Exact match with extension
      if (!String.IsNullOrEmpty(pKeyExtension)) {
        // For name "Main" and extension "Test" the exact target is "MAIN_TEST", and the prefix
        // step then looks for names starting with "MAIN_TEST_".
        sKeyName = sKeyName + "_" + pKeyExtension.ToUpper();
      }

      foreach (var rdbKey in keys) {
        if (rdbKey.Name.ToUpper() == sKeyName)
          return ToDataSourceKey(rdbKey);
      }

      // Partial match with extension
      string prefix = sKeyName + "_";
      foreach (var rdbKey in keys) {
        // Without an extension, "MAIN" can match "MAIN_TEST" here, and the first such entry in
        // config order is returned.
        if (rdbKey.Name.ToUpper().StartsWith(prefix))
          return ToDataSourceKey(rdbKey);
      }

      // no match or partial match with extension and extension exists; try root without extension.
      if (String.IsNullOrEmpty(pKeyExtension)) return null;

      // Falls back to the bare name, so "Main"/"Test" can resolve to a key named "MAIN".
      string keyNameUpper = pKeyName.ToUpper();
      foreach (var rdbKey in keys) {
        if (rdbKey.Name.ToUpper() == keyNameUpper)
          return ToDataSourceKey(rdbKey);
      }

      return null;
    }

    private static IDataSourceKey FindWsKey(string pKeyName, string pKeyExtension) {
      var keys = FensaFenConfig.Instance.WsKeys;
      string sKeyName = pKeyName.ToUpper();
      // Exact match with extension
      if (!String.IsNullOrEmpty(pKeyExtension)) {
        sKeyName = sKeyName + "_" + pKeyExtension.ToUpper();
      }

      foreach (var wsKey in keys) {
        if (wsKey.Name.ToUpper() == sKeyName)
          return ToDataSourceKey(wsKey);
      }

      // Partial match with extension
      string prefix = sKeyName + "_";
      foreach (var wsKey in keys) {
        if (wsKey.Name.ToUpper().StartsWith(prefix))
          return ToDataSourceKey(wsKey);
      }

      // no match or partial match with extension and extension exists; try root without extension.
      if (String.IsNullOrEmpty(pKeyExtension)) return null;

      string keyNameUpper = pKeyName.ToUpper();
      foreach (var wsKey in keys) {
        if (wsKey.Name.ToUpper() == keyNameUpper)
          return ToDataSourceKey(wsKey);
      }

      return null;
    }

    private static IDataSourceKey ToDataSourceKey(FensaFenConfig.XmlRdbKey pXmlRdbKey) {
      // Loads the RdbKey type from another assembly by name and calls its constructor with the
      // config entry.
      return (IDataSourceKey) Activator.CreateInstance(
        InternalFns.GetFensaFenAssembly("FensaFen.Rdb", true).GetType("FensaFen.Rdb.RdbKey"),
        new object[] { pXmlRdbKey});
    }

    private static IDataSourceKey ToDataSourceKey(FensaFenConfig.XmlWsKey pXmlWsKey) {
      return (IDataSourceKey)Activator.CreateInstance(
        InternalFns.GetFensaFenAssembly("FensaFen.Persistence.WS", true).GetType("FensaFen.Persistence.WS.WsKey"),
        new object[] { pXmlWsKey });
    }
  }
}
