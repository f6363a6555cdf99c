using System;
using System.Reflection;
using System.Collections.Generic;
using FensaFen.Util; 
using log4net;

namespace FensaFen.Persistence {
  /// <summary>
  /// Class used for resolving DataSourceKeys from an entity type or their name.
  /// </summary>
  [Serializable]
  public class DataSourceResolver {

    private static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private static IDataSourceKeyResolver msDefaultResolver = new DefaultDataSourceKeyResolver();
    [NonSerialized]
    private static Dictionary<Type, string> mEntityTypeMap = new Dictionary<Type, string>();

    [Serializable]
    private class KeyAndGenerator {
      internal IDataSourceKey mKey;
      internal IIdGenerator mIdGenerator;

      public KeyAndGenerator(IDataSourceKey pKey, IIdGenerator pIdGenerator) {
        mKey = pKey;
        mIdGenerator = pIdGenerator;
      } 
    }

    private IDataSourceKeyResolver mProbedResolver; 
    private string mDataSourceExtensionName;

    /// <summary>
    /// The name of the extension for the <c>DataSourceKey</c>s used when loading entities
    /// to a cache through this resolver.
    /// </summary>
    public string DataSourceExtensionName { get { return mDataSourceExtensionName; } } 

    /// <summary>
    /// All data source key names.
    /// </summary>
    public ICollection<string> DataSourceKeyNames { get { return mDataSourceKeyMap.Keys; } }
    /// <summary>
    /// All data source keys.
    /// </summary>
    public ICollection<IDataSourceKey> DataSourceKeys {
      get {
        return FilterFns.Convert<KeyAndGenerator, IDataSourceKey>(mDataSourceKeyMap.Values,
          delegate(KeyAndGenerator pKeyAndGenerator) { return pKeyAndGenerator.mKey; }, false);
      }
    }
    /// <summary>
    /// All id generators.
    /// </summary>
    public ICollection<IIdGenerator> IdGenerators {
      get {
        return FilterFns.Convert<KeyAndGenerator, IIdGenerator>(mDataSourceKeyMap.Values,
          delegate (KeyAndGenerator pKeyAndGenerator) { return pKeyAndGenerator.mIdGenerator; }, false);
      }
    }

    /// <summary>
    /// Get the <c>DataSourceExtensionName</c> from a <c>DataSourceKey</c>.
    /// </summary>
    /// <param name="pDsKey">The <c>DataSourceKey</c> to get the extension name from.</param>
    /// <returns>The extension name for the specified <c>DataSourceKey</c></returns>
    public static string GetDataSourceExtension(IDataSourceKey pDsKey) {
      return GetDataSourceExtension(pDsKey.Name);
    }

    /// <summary>
    /// Get the <c>DataSourceExtensionName</c> from any <c>DataSourceKey</c> name.
    /// </summary>
    /// <param name="pDataSourceKeyNameWithExtension">The <c>DataSourceKey</c> to get the extension name from.</param>
    /// <returns>The extension name for the specified <c>DataSourceKey</c></returns>
    public static string GetDataSourceExtension(string pDataSourceKeyNameWithExtension) {
      // Everything after the first underscore counts as the extension: "ORDERS_ARCHIVE" gives
      // "ARCHIVE", "A_B_C" gives "B_C", and a name without one gives an empty string.
      int pos = pDataSourceKeyNameWithExtension.IndexOf('_');
      if (pos == -1) { return string.Empty; }
      return pDataSourceKeyNameWithExtension.Substring(pos + 1);
    }

    /// <summary>
    /// Keyed by the upper-case base name, so each source has one key and one ID generator however
    /// its name is cased or extended.
    /// </summary>
    private Dictionary<string, KeyAndGenerator> mDataSourceKeyMap = new Dictionary<string, KeyAndGenerator>(); 

    /// <summary>
    /// Class constructor.
    /// </summary>
    public DataSourceResolver(string pDataSourceExtensionName) {
      // A null extension is stored as an empty string, so FindKey never receives null from here.
      mDataSourceExtensionName = (pDataSourceExtensionName == null ? string.Empty : pDataSourceExtensionName);
      // Each new resolver scans the probe assemblies again.
      mProbedResolver = GetProbedResolver();
    }

    /// <summary>
    /// Determines the <c>DataSourceKey</c> associated with an entity type.
    /// </summary>
    /// <param name="pEntityType">The entity type to lookup.</param>
    /// <returns>An <c>IDataSourceKey</c>.</returns>
    public IDataSourceKey GetDataSourceKey(Type pEntityType) {
      string keyName = EntityTypeInfo.GetDataSourceKeyName(pEntityType);
      return GetDataSourceKey(keyName);
    }
    /// <summary>
    /// Determines the <c>DataSourceKey</c> associated with a <c>DataSourceKey</c> name.
    /// </summary>
    /// <param name="pDataSourceKeyName">The name of the <c>DataSourceKey</c> to lookup.</param>
    /// <returns>An <c>IDataSourceKey</c>.</returns>
    public IDataSourceKey GetDataSourceKey(string pDataSourceKeyName) {
      return GetKeyAndGenerator(pDataSourceKeyName)?.mKey; 
    }
    /// <summary>
    /// Determines the <c>IdGenerator</c> associated with an entity type.
    /// </summary>
    /// <param name="pEntityType">The entity type to lookup.</param>
    /// <returns>An <c>IIdGenerator</c>.</returns>
    public IIdGenerator GetIdGenerator(Type pEntityType) {
      string keyName = EntityTypeInfo.GetDataSourceKeyName(pEntityType);
      return GetIdGenerator(keyName);
    }
    /// <summary>
    /// Determines an <c>IdGenerator</c> associated with a <c>DataSourceKey</c> name.
    /// </summary>
    /// <param name="pDataSourceKeyName">The name of the <c>DataSourceKey</c> to lookup.</param>
    /// <returns>An <c>IIdGenerator</c>.</returns>
    public IIdGenerator GetIdGenerator(string pDataSourceKeyName) {
      return GetKeyAndGenerator(pDataSourceKeyName)?.mIdGenerator; 
    }

    /// <summary>
    /// Determine the data source key associated with an entity type.
    /// </summary>
    /// <param name="pEntityType">EntityType to lookup.</param>
    /// <returns>dataSource key else null</returns>
    [Obsolete("Use EntityTypeInfo.GetDataSourceKeyName - will be removed after 6/1/2007")]
    public string GetDataSourceKeyName(Type pEntityType) {
      return EntityTypeInfo.GetDataSourceKeyName(pEntityType);
    }

    /// <summary>
    /// Merges the key names of the specified <c>DataSourceResolver</c> into
    /// this one.
    /// </summary>
    /// <param name="pResolver">The <c>DataSourceResolver</c> to merge.</param>
    public void Merge(DataSourceResolver pResolver) {
      foreach (KeyAndGenerator targetKey in pResolver.mDataSourceKeyMap.Values) {
        string newKeyName = targetKey.mKey.Name;
        // If nothing is cached, this call resolves and caches a key with this resolver's
        // extension. The entry from pResolver is copied only when that fails.
        KeyAndGenerator existingKeyAndGen = GetKeyAndGenerator(newKeyName);
        if (existingKeyAndGen == null) {
          // The copied entry is stored under its key's Name as given, not under the upper-case
          // base name.
          mDataSourceKeyMap[newKeyName] = targetKey;
        } else {
          // Allow for repeated merge of the same resolver 
          // if temp ids exist on one but not the other
          IIdGenerator existingIdGen = existingKeyAndGen.mIdGenerator;
          IIdGenerator targetIdGen = targetKey.mIdGenerator;
          int countExisting = existingIdGen.TempIds == null ? 0 : existingIdGen.TempIds.Count;
          int countTarget = targetIdGen.TempIds == null ? 0 : targetIdGen.TempIds.Count;
          // The existing key is always kept. Only the generator is swapped, and only when the
          // target holds temp ids and the existing one holds none. A null TempIds counts as zero.
          if (countExisting == 0 && countTarget > 0) {
            existingKeyAndGen.mIdGenerator = targetIdGen;
          }
        }
      }
    }

    private KeyAndGenerator GetKeyAndGenerator(string pDataSourceKeyName) {
      // "Orders_Test" and "ORDERS" share one entry, because the requested extension is dropped and
      // this resolver's own extension is used instead.
      string baseKeyName = StripToBase(pDataSourceKeyName).ToUpper();
      // Lookup, creation and insertion run under one lock, so concurrent first requests for a name
      // share one generator.
      lock (mDataSourceKeyMap) {
        KeyAndGenerator keyAndGen;
        if (mDataSourceKeyMap.TryGetValue(baseKeyName, out keyAndGen)) {
          return keyAndGen;
        }
        IDataSourceKey key = FindKey(baseKeyName, mDataSourceExtensionName);
        // An unresolved name is not cached, so every later call tries both resolvers again.
        if (key == null) { return null; }

        IIdGenerator idGenerator = IdGeneratorFactory.GetIdGenerator(key);
        keyAndGen = new KeyAndGenerator(key, idGenerator);

        mDataSourceKeyMap[baseKeyName] = keyAndGen;
        return keyAndGen;
      }
    }

    private IDataSourceKey FindKey(string pKeyName, string pKeyExtension) {
      IDataSourceKey key = null;
      // An exception from the probed resolver is logged and rethrown, so the default resolver is
      // not tried. Only a null result falls back to it.
      if (mProbedResolver != null) {
        try {
          key = mProbedResolver.GetKey(pKeyName, pKeyExtension);
        } catch (Exception e) {
          Log.Warn(e);
          throw;
        }
      }
      if (key == null) {
        key = msDefaultResolver.GetKey(pKeyName, pKeyExtension);
      }
      return key;
    }

    private static IDataSourceKeyResolver GetProbedResolver() {
      FensaFenConfig config = FensaFenConfig.Instance;
      string[] probedAssemblies = config.ProbeAssemblyNames;
      try {
        // The first type that can be created is returned. If creation fails, the next type is
        // tried. If nothing can be created, or the scan throws, the result is null and only the
        // default resolver is used.
        foreach (Type type in ReflectionFns.GetTypesImplementing(typeof(IDataSourceKeyResolver), probedAssemblies, Cardinality.ZeroOrOne, false)) {
          try {
            return (IDataSourceKeyResolver) Activator.CreateInstance(type);
          } catch (Exception e) {
            Log.Error(string.Format("Unable to create 'IDataSourceKeyResolver' instance of type {0}", type), e);
          }
        }
      } catch (Exception e) {
        Log.Error(e);
      }
      return null;
    }

    /// <summary>
    /// Keeps the part before the first underscore: "ORDERS_ARCHIVE" gives "ORDERS", and "_X" gives
    /// an empty base.
    /// </summary>
    private static string StripToBase(string pExtKeyName) {
      int pos = pExtKeyName.IndexOf('_');
      if (pos == -1) { return pExtKeyName; }
      return pExtKeyName.Substring(0, pos);
    }
  }
}
