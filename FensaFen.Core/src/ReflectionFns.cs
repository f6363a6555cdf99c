using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FensaFen.Core {

  /// <summary>
  /// Utility class for providing some convenience types and member functions related to the <see cref="System.Type"/> class.
  /// </summary>
  public static partial class ReflectionFns {

    /// <summary>
    /// Names that failed Assembly.Load are added here and never removed, so after the first failure
    /// a name returns null for the rest of the process. The list itself is the lock object and it
    /// is locked on every read and write.
    /// </summary>
    private static List<string> __invalidAssemblyNames = new List<string>();
    /// <summary>
    /// Assemblies whose GetTypes() threw are added here and are never retried. GetTypes(Assembly)
    /// returns an empty array for them, and the multi-assembly overloads filter them out before
    /// searching.
    /// </summary>
    private static List<Assembly> __invalidAssemblies = new List<Assembly>();

    /// <summary>
    /// Returns the contents of an embedded file as a string.        
    /// </summary>
    /// <param name="aAssembly">The assembly containing the embedded file</param>
    /// <param name="embeddedFileName">The name of the embedded file</param>
    /// <returns></returns>
    public static String GetEmbeddedFile(Assembly aAssembly, String embeddedFileName) {
      // A missing resource gives null here, and StreamReader then throws ArgumentNullException.
      var s = ReflectionFns.GetManifestItem(aAssembly, embeddedFileName);
      //convert stream to string
      using (var sr = new StreamReader(s)) {
        return sr.ReadToEnd();
      }
    }

     /// <summary>
    /// Returns an array of Type objects containing types derived from the type parameter.
    /// </summary>
    /// <param name="type">The base type to look for in the given assembly</param>
    /// <param name="assembly">The assembly to search</param>
    /// <returns>Types deriving from the type parameters that was found in the assembly.</returns>
    public static Type[] GetTypesImplementing(Type type, Assembly assembly) {
      return _getTypesImplementingWithAssembly(type, assembly);
    }

    /// <summary>
    /// Returns an array of Type objects containing types derived from the type parameter.
    /// </summary>
    /// <param name="type">The base type to look for in the given assembly</param>
    /// <param name="assemblyName">The name of the assembly to search</param>
    /// <returns>Types deriving from the type parameters that was found in the assembly specified.</returns>
    public static Type[] GetTypesImplementing(Type type, string assemblyName) {
       return _getTypesImplementingWithString(type, assemblyName);
    }

    /// <summary>
    /// Returns an array of Type objects containing types derived from the type parameter.
    /// </summary>
    /// <param name="type">The base type to look for</param>
    /// <param name="assemblies">Assemblies to search</param>
    /// <returns>Types discovered in all the assemblies listed in the assemblyNames parameter.</returns>
    public static Type[] GetTypesImplementing(Type type, IEnumerable<Assembly> assemblies) {
      if (assemblies == null) { return new Type[0]; }
      var validAssemblies = GetValidAssemblies(assemblies);
      var types = validAssemblies.SelectMany(a => _getTypesImplementingWithAssembly(type, a)).ToArray();
      return types;
    }

    // WARNING: Although this currently is ok - remember that the attributes
    // are filtered by assemblies BEFORE the types are known to be valid.
    // Be careful when refactoring.
    internal static IEnumerable<Tuple<Attribute, Assembly>>
        GetTypeLevelAttributes(Type attributeType, IEnumerable<Assembly> assemblies) {
      if (assemblies == null) { return Enumerable.Empty<Tuple<Attribute, Assembly>>(); }
      var validAssemblies = GetValidAssemblies(assemblies);
      var result = validAssemblies.SelectMany(assm =>
        _getTypeAttributesWithinAssembly(attributeType, assm)
        .Select(attr => Tuple.Create(attr, assm)));
      return result;
    }

    /// <summary>
    /// This is the uncached body behind _getTypeAttributesWithinAssembly. Attributes are read with
    /// inherit = true and Distinct removes duplicates by Attribute equality, so two types carrying
    /// equal attribute values give one entry.
    /// </summary>
    private static List<Attribute> GetTypeAttributesWithinAssemblyCore(Type attributeType, Assembly assembly) {
      var result = GetTypes(assembly).SelectMany(t => t.GetCustomAttributes(attributeType, true).Cast<Attribute>())
        .Distinct().ToList();
      return result;
    }

    /// <summary>
    /// This takes a snapshot of the input minus the failed assemblies while holding the lock.
    /// ToList forces the Except to run inside the lock, so later additions to the list do not
    /// change the returned list.
    /// </summary>
    private static List<Assembly> GetValidAssemblies(IEnumerable<Assembly> assemblies) {
      lock (__invalidAssemblies) {
        var validAssemblies = assemblies.Except(__invalidAssemblies).ToList();
        return validAssemblies;
      }
    }

    /// <summary>
    /// Returns an array of Type objects containing types derived from the type parameter.
    /// </summary>
    /// <param name="type">The base type to look for</param>
    /// <param name="assemblyNames">Assemblies to search</param>
    /// <returns>Types discovered in all the assemblies listed in the assemblyNames parameter.</returns>
    public static Type[] GetTypesImplementing(Type type, IEnumerable<string> assemblyNames) {
      if (assemblyNames == null) { return new Type[0]; }
      var validAssemblyNames = GetValidAssemblyNames(assemblyNames);
      var types = validAssemblyNames
        .SelectMany(an => _getTypesImplementingWithString(type, an)).ToArray();
      return types;
    }

    /// <summary>
    /// This works like GetValidAssemblies but on names. The comparison is ordinal, so a name
    /// spelled with different case or a different version string is not filtered out.
    /// </summary>
    private static List<string> GetValidAssemblyNames(IEnumerable<string> assemblyNames) {

      lock (__invalidAssemblyNames) {
        var validAssemblyNames = assemblyNames.Except(__invalidAssemblyNames).ToList();
        return validAssemblyNames;
      }
    }

    /// <summary>
    /// Returns an array of Type objects containing types derived from the type parameter.
    /// </summary>
    /// <param name="type">Base type to look for in the assemblies listed.</param>
    /// <param name="probeAssemblyNames">List of assembly names to look through.</param>
    /// <param name="expectedCardinality">How many assemblies are expected to be found.</param>
    /// <param name="checkUserAssembliesIfNotFound">If no user assemblies found - should all user assemblies be checked too.</param>
    /// <returns>An array of types fulfilling this.</returns>
    public static Type[] GetTypesImplementing(Type type, IEnumerable<string> probeAssemblyNames,
      Cardinality expectedCardinality, bool checkUserAssembliesIfNotFound) {

      // A null probe list gives an empty array here. Then either the user-assembly fallback runs
      // or the cardinality check decides if zero results are allowed.
      // The base type itself is not counted when it is abstract or an interface.
      var matchingTypes = GetTypesImplementing(type, probeAssemblyNames).Where(t => t != type || !t.IsAbstract).ToArray();

      if (checkUserAssembliesIfNotFound && matchingTypes.Length == 0) {
        // The fallback is only tried when the probe names gave nothing. FensaFen assemblies are
        // excluded here only if their product starts with "DevForce".
        matchingTypes = GetTypesImplementing(type, GetUserAssemblies(false)).Where(t => t != type || !t.IsAbstract).ToArray();
      }

      // Cardinality is used as a bit set. For example, with 2 matches and expected ZeroOrOne, the
      // Many bit is not set, so the call throws. The check runs even on the empty result from the
      // fallback.
      var cardinalityMatched =
        (matchingTypes.Length == 0 && (expectedCardinality & Cardinality.Zero) > 0) ||
        (matchingTypes.Length == 1 && (expectedCardinality & Cardinality.One) > 0) ||
        (matchingTypes.Length > 1 && (expectedCardinality & Cardinality.Many) > 0);
      if (!cardinalityMatched) {
        throw new FensaFenException(
          "GetTypesImplementing '{0}' returned an unexpected number of result types: {1}", type.FullName,
          matchingTypes.Length);
      }

      return matchingTypes;
    }

    /// <summary>
    /// Returns an array of Type objects containing types derived from the type parameter.
    /// </summary>
    /// <param name="type">Base type to look for in the assemblies listed.</param>
    /// <param name="probeAssemblyNames">List of assembly names to look through.</param>
    /// <param name="expectedCardinality">How many assemblies are expected to be found.</param>
    /// <param name="checkUserAssembliesIfNotFound">If no user assemblies found - should all user assemblies be checked too.</param>
    /// <returns>The type implementing the given Type or - null.</returns>
    public static Type GetTypeImplementing(Type type, IEnumerable<string> probeAssemblyNames,
      Cardinality expectedCardinality, bool checkUserAssembliesIfNotFound) {

      // This can still throw on a cardinality mismatch. When Many is allowed and several types
      // match, only the first one is returned, in assembly and GetTypes order.
      var matchingTypes = GetTypesImplementing(type, probeAssemblyNames, expectedCardinality, checkUserAssembliesIfNotFound);
      return matchingTypes.FirstOrDefault();
    }

    /// <summary>
    /// This attribute sits above the XML doc comment, so that summary is not attached to the method
    /// as documentation.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    /// <summary>
    /// Potentially loads an assembly from a string.
    /// </summary>
    /// <param name="assemblyName">Assembly to attempt load.</param>
    /// <returns>The assembly, or null.</returns>
    public static Assembly GetAssembly(string assemblyName) {
      // speed things up by caching the fact that an assembly couldn't load from its name
      // clearing this cache is a pretty uncommon thing .. and its ok to possibly be wrong.
      Assembly assm;
      // The membership check and the later Add are under separate locks, so two threads can both
      // try to load the same bad name. Duplicate entries are harmless because of Contains and
      // Except.
      lock (__invalidAssemblyNames) {
        if (__invalidAssemblyNames.Contains(assemblyName)) { return null; }
      }
      // Any exception is treated as "cannot load", not only FileNotFoundException. A name that
      // fails for a passing reason is still cached as invalid for good.
      try {
        assm = Assembly.Load(assemblyName);
      } catch(Exception ex) {
        if (ex is System.IO.FileNotFoundException) {
          TraceFns.WriteLine("Info: Unable to load assembly - file not found: " + assemblyName);
        }else {
          TraceFns.WriteLine("Info: Unable to load assembly: " + assemblyName);
        }
        lock (__invalidAssemblyNames) {
          __invalidAssemblyNames.Add(assemblyName);
        }
        return null;
      }
      return assm;
    }

    internal static Type[] GetTypes(Assembly assembly) {
      lock (__invalidAssemblies) {
        if (__invalidAssemblies.Contains(assembly)) {
          return new Type[0];
        }
      }

      Type[] result;
      // On ReflectionTypeLoadException the types that did load are thrown away. The whole assembly
      // is marked invalid and gives no types from then on.
      try {
        result = assembly.GetTypes();
      } catch (Exception ex) {
        var message = string.Empty;
        if (ex is ReflectionTypeLoadException) {
          message = ((ReflectionTypeLoadException)ex).LoaderExceptions.ToAggregateString(". ");
        }
        TraceFns.WriteLine("Error: Unable to execute Assembly.GetTypes() for " +
          assembly.ToString() + "."+message);
        lock (__invalidAssemblies) {
          __invalidAssemblies.Add(assembly);
        }
        result = new Type[0];
      }
      return result;
    }

    /// <summary>
    /// Returns an instance implementing the Type parameter.
    /// </summary>
    /// <param name="type">Type to look for.</param>
    /// <param name="probeAssemblyNames">Assemblies to look through.</param>
    /// <returns>An instance implementing the <see cref="Type"/> passed in.</returns>
    public static Object GetInstanceImplementing(Type type, IEnumerable<string> probeAssemblyNames) {

      // The outer catch swallows the cardinality exception from ZeroOrOne. When two or more types
      // match, the result is null instead of an error.
      try {
        var types = GetTypesImplementing(type, probeAssemblyNames, Cardinality.ZeroOrOne, false);
        // Types without a public parameterless constructor, and abstract types or interfaces
        // (which IsAssignableFrom also returns), fail here and are
        // skipped. The next candidate is then tried.
        foreach (var t in types) {
          try {
            return Activator.CreateInstance(t);
          } catch (Exception ex) {
            TraceFns.WriteLine("Unable to create instance of " + t + " Exception: " + ex);
          }
        }
      } catch (Exception ex) {
        TraceFns.WriteLine("Unable to locate an appropriate " + type.ToString() + " - Exception: " + ex);
      }

      return null;
    }

    /// <summary>
    /// Returns an enumeration of instances implementing the Type parameter.
    /// </summary>
    /// <param name="type">Type to look for.</param>
    /// <param name="probeAssemblyNames">Assemblies to look through.</param>
    /// <returns>An enumeration of instances implementing the <see cref="Type"/> passed in.</returns>
    public static IEnumerable GetInstancesImplementing(Type type, IEnumerable<string> probeAssemblyNames) {
      // Instances are collected one by one, so a type that fails to construct is only logged. On
      // an outer failure the instances already created are still returned.
      var results = new List<object>();
      try {
        var types = GetTypesImplementing(type, probeAssemblyNames, Cardinality.ZeroOrMore, false);
        foreach (var t in types) {
          try {
            results.Add(Activator.CreateInstance(t));
          } catch (Exception ex) {
            TraceFns.WriteLine("Unable to create instance of " + t + " Exception: " + ex);
          }
        }
      } catch (Exception ex) {
        TraceFns.WriteLine("Unable to locate an appropriate " + type.ToString() + " - Exception: " + ex);
      }
      return results;
    }

    /// <summary>
    /// Returns an instance implementing the Type parameter.
    /// </summary>
    /// <typeparam name="T">Type to look for.</typeparam>
    /// <param name="probeAssemblyNames">Assemblies to look through.</param>
    /// <returns>An instance implementing that <see cref="Type"/>.</returns>
    public static T GetInstanceImplementing<T>(IEnumerable<string> probeAssemblyNames) {
      // A null result becomes default(T), so for a value-type T the unboxing cast throws
      // NullReferenceException.
      return (T)GetInstanceImplementing(typeof(T), probeAssemblyNames);
    }

    /// <summary>
    /// Returns an enumeration of instances implementing the Type parameter.
    /// </summary>
    /// <typeparam name="T">Type to look for.</typeparam>
    /// <param name="probeAssemblyNames">Assemblies to look through.</param>
    /// <returns>An enumeration of instances implementing that Type.</returns>
    public static IEnumerable<T> GetInstancesImplementing<T>(IEnumerable<string> probeAssemblyNames) {
      var itemsOfT = GetInstancesImplementing(typeof(T), probeAssemblyNames);
      // Cast is lazy, so an invalid cast only shows up when the caller enumerates the result.
      return itemsOfT.Cast<T>();
    }

    internal static IEnumerable<Type> GetTypes(IEnumerable<string> probeAssemblyNames) {
      // This is lazy: assemblies are loaded, and failures cached, only when the caller enumerates.
      // It bypasses the memoized per-name lookups.
      return probeAssemblyNames.Select(an => GetAssembly(an)).Where(a => a != null)
        .SelectMany(a => GetTypes(a));
    }

    internal static IEnumerable<Type> GetTypes(IEnumerable<Assembly> probeAssemblies) {
      return probeAssemblies.SelectMany(a => GetTypes(a));
    }

    /// <summary>
    /// Returns an array of assemblies which are probably user ones.
    /// </summary>
    /// <returns>An array of assemblies which are likely user ones.</returns>
    /// <param name="includeFensaFen">Whether to include Fensafen assembiles or not (i.e should it filter them all out).</param>
    public static Assembly[] GetUserAssemblies(bool includeFensaFen) {
      var results = new List<Assembly>();
      var assemblies = AppDomain.CurrentDomain.GetAssemblies();
      // This scans only assemblies already loaded into the current AppDomain. User assemblies that
      // have not been loaded yet are not found.
      foreach (var assm in assemblies) {
        try {
          // These are prefix tests on the full display name. The check is case-sensitive, so
          // "System" without a dot, such as System.dll's own "System, Version=...", is not skipped
          // by this line.
          if (assm.FullName.StartsWith("mscorlib")) { continue; }
          if (assm.FullName.StartsWith("System.")) { continue; }
          if (assm.FullName.StartsWith("Microsoft")) { continue; }
          if (assm.FullName.StartsWith("EnvDTE")) { continue; }
          //Obviously this is a hack until I can find a better way to detect EF dynamic proxies
          if (assm.FullName.StartsWith("EntityFramework")) { continue; }
          //This looks to be a simple way to detect ASP.net's dynamic assemblies for DataControls
          if (assm.FullName.StartsWith("Anonymously Hosted")) { continue; }
          // Assemblies whose name contains "_FensaFen" bypass the dynamic and in-memory checks. Any
          // other AssemblyBuilder, or any assembly with an empty Location, is skipped.
          if (!assm.FullName.Contains("_FensaFen")) {
            // Ignore weird ones
            // new ef4 stuff - test was failing against dlls built with EF4.
            if (assm is System.Reflection.Emit.AssemblyBuilder) { continue; }
            // Location is empty for assemblies loaded from a byte array. On a dynamic assembly it
            // throws, but the AssemblyBuilder check above catches most of those first.
            if (assm.Location.Length == 0) { continue; }
          }

          // skip any assemblies produced by microsoft corp.
          var atc = GetAttribute<AssemblyCompanyAttribute>(assm);
          // Assemblies without a company attribute are kept.
          if (atc != null) {
            if (atc.Company.StartsWith("Microsoft")) { continue; }
            // If we are asked to exclude FensaFen assemblies - do so.
            // Otherwise - leave the default adding process.
            if (!includeFensaFen) {
              // A FensaFen assembly is dropped only when both its company starts with "FensaFen" and
              // its product starts with "DevForce". Other FensaFen products stay even when
              // includeFensaFen is false.
              if (atc.Company.StartsWith("FensaFen")) {
                var atp = GetAttribute<AssemblyProductAttribute>(assm);
                if (atp != null) {
                  if (atp.Product.StartsWith("DevForce")) { continue; }
                }
              }
            }
          }
        } catch {
          // Any exception while inspecting an assembly, for example from reading attributes, drops
          // that assembly instead of failing the whole scan.
          continue;
        }
        results.Add(assm);
      }
      return results.ToArray();
    }

    /// <summary>
    /// Get the latest version of a type, if not specified.
    /// </summary>
    /// <param name="pTypeName">Type to look for.</param>
    /// <param name="pThrowOnError">Whether to throw if there's an error.</param>
    /// <param name="pIgnoreCase">Whether to ignore case when looking for the type.</param>
    /// <returns>The latest version of the specific type.</returns>
    public static Type GetLatestType(string pTypeName, bool pThrowOnError, bool pIgnoreCase) {
      Type type = null;

      try {
        // Let the system try first. If that fails, check latest assemblies
        type = Type.GetType(pTypeName, false, pIgnoreCase);

        if (type == null) {
          // This only handles the "TypeName, AssemblyName" form. Splitting on commas breaks
          // generic type names that have commas inside their brackets, and everything after the
          // second part, such as Version, is ignored.
          string[] typeParams = pTypeName.Split(',');
          if (typeParams.Length >= 2) {
            // LoadWithPartialName picks an assembly by simple name regardless of version. That is
            // why this method is named "latest".
            Assembly la = Assembly.LoadWithPartialName(typeParams[1].Trim());
            if (la != null) {
              type = la.GetType(typeParams[0].Trim(), pThrowOnError, pIgnoreCase);
            }
          }
        }

      } catch (Exception) {
        // When pThrowOnError is false, every failure ends in a null return.
        if (pThrowOnError) { throw; }
      }

      if (type == null) {
        if (pThrowOnError) {
          throw new FensaFenException("Unable to load type: {0}", pTypeName);
        }
      }

      return type;
    }

    #region GetAttribute methods
    /// <summary>
    /// The memoized delegates are static fields. They are set up in textual order before any static
    /// method runs, and they cache by argument pair for the life of the process. An empty result
    /// for an assembly that later becomes valid is never recomputed.
    /// </summary>
    private static Func<Type, Assembly, List<Attribute>>
      _getTypeAttributesWithinAssembly = MemoFns.Memoize<Type, Assembly, List<Attribute>>(GetTypeAttributesWithinAssemblyCore);

    private static Func<Type, Assembly, Type[]> _getTypesImplementingWithAssembly
      = MemoFns.Memoize<Type, Assembly, Type[]>(GetTypesImplementingCore);

    /// <summary>
    /// Results are cached per name, so once a name fails its empty array is kept even if the
    /// invalid-name list changes.
    /// </summary>
    private static Func<Type, string, Type[]> _getTypesImplementingWithString
      = MemoFns.Memoize<Type, string, Type[]>(GetTypesImplementingCore);

    private static Type[] GetTypesImplementingCore(Type type, Assembly assembly) {
      if (type == null) { throw new ArgumentNullException("type"); }
      if (assembly == null) { throw new ArgumentNullException("assembly"); }

      // The base type itself and open generic or abstract types are included whenever
      // IsAssignableFrom holds.
      return GetTypes(assembly).Where(t => type.IsAssignableFrom(t)).ToArray();
    }

    private static Type[] GetTypesImplementingCore(Type type, string assemblyName) {
      Assembly assm = GetAssembly(assemblyName);
      if (assm == null) {
        return new Type[0];
      }
      // This goes through the per-assembly cache, so the name and Assembly overloads share results
      // for the same loaded assembly.
      return _getTypesImplementingWithAssembly(type, assm);
    }

    /// <summary>
    /// Gets an attribute given an object (either a type or a metadata type).
    /// </summary>
    /// <param name="provider">Either type or metadata type.</param>
    /// <param name="attributeType">Attribute type to look for.</param>
    /// <returns>The attribute sought for.</returns>
    public static Attribute GetAttribute(ICustomAttributeProvider provider, Type attributeType) {
      // The exception names "pProvider", which is not the parameter name.
      if (provider == null) { throw new System.ArgumentNullException("pProvider"); }
      var attrs = provider.GetCustomAttributes(attributeType, true);
      // When several attributes match, the first in reflection order is returned. Inherited ones
      // are included, and inherit is ignored for non-Type providers that do not support it.
      return (Attribute)attrs.FirstOrDefault();
    }

    /// <summary>
    /// Gets an attribute given an object (either a type or a metadata type).
    /// </summary>
    /// <typeparam name="T">Attribute type to look for</typeparam>
    /// <param name="provider">Either type or metadata type.</param>
    /// <returns>The attribute sought for.</returns>
    public static T GetAttribute<T>(ICustomAttributeProvider provider) where T : System.Attribute {
      if (provider == null) { throw new System.ArgumentNullException("provider"); }
      var attrs = provider.GetCustomAttributes(typeof(T), true);
      return (T)attrs.FirstOrDefault();
    }

    /// <summary>
    /// Gets an attribute given a type
    /// </summary>
    /// <typeparam name="T">Attribute type to look for.</typeparam>
    /// <param name="type">Type possessing attribute.</param>
    /// <param name="checkMetadataType">Whether to check the metadata type.</param>
    /// <returns>The attribute sought for.</returns>
    [Obsolete("The checkMetadataType parameter is obsolete and is no longer needed. Use an overload without this parameter. ")]
    public static T GetAttribute<T>(Type type, bool checkMetadataType) where T : System.Attribute {
      if (type == null) { throw new System.ArgumentNullException("type"); }
      var result = GetAttribute<T>((ICustomAttributeProvider)type);
      return result;
    }

    /// <summary>
    /// Gets an attribute given an object (either a type or a metadata type).
    /// </summary>
    /// <typeparam name="T">Attribute to look for.</typeparam>
    /// <param name="provider">Either type or metadata type.</param>
    /// <param name="checkMetadataType">Whether to check the metadata type.</param>
    /// <returns>The attribute sought for.</returns>
    [Obsolete("The checkMetadataType parameter is obsolete and is no longer needed. Use an overload without this parameter. ")]
    public static T GetAttribute<T>(ICustomAttributeProvider provider, bool checkMetadataType) where T : System.Attribute {
      if (provider == null) { throw new System.ArgumentNullException("provider"); }
      return (T)GetAttribute(provider, typeof(T));
    }

    /// <summary>
    /// Gets an attribute given an object (either a type or a metadata type).
    /// </summary>
    /// <param name="provider">Either type or metadata type.</param>
    /// <param name="attributeType">Attribute sought for.</param>
    /// <param name="checkMetadataType">Whether to check the metadata type.</param>
    /// <returns>The attribute</returns>
    [Obsolete("The checkMetadataType parameter is obsolete and is no longer needed. Use an overload without this parameter. ")]
    public static Attribute GetAttribute(ICustomAttributeProvider provider, Type attributeType, bool checkMetadataType) {
      if (provider == null) { throw new System.ArgumentNullException("provider"); }
      var r = GetAttribute(provider, attributeType);
      return r;
    }

    /// <summary>
    /// Return the metadata type associated with a type.
    /// </summary>
    /// <param name="type">type to retrieve metadata type for.</param>
    /// <returns>Metadata type.</returns>
    public static Type GetMetadataType(Type type) {
      // This uses GetAttribute and so throws ArgumentNullException on a null type instead of
      // returning null.
      var metaAttr = GetAttribute<MetadataTypeAttribute>(type);
      if (metaAttr == null) return null;
      return metaAttr.MetadataClassType;
    }
    #endregion

    #region HMMM - not sure these belong here
    /// <summary>
    /// Returns the contents of an embedded assembly resource as a stream.
    /// </summary>
    /// <param name="pAssembly">The assembly in which to search for the specified resource.</param>
    /// <param name="pItemName">The name of the resource to locate.</param>
    /// <returns>A System.IO.Stream for reading the given resource.</returns>
    public static Stream GetManifestItem(Assembly pAssembly, string pItemName) {
      if (pAssembly == null) { throw new System.ArgumentNullException("pAssembly"); }
      if (pItemName == null) { throw new System.ArgumentNullException("pItemName"); }

      // Matching ignores case and requires a dot before the name. For example, "a.b.Config.xml"
      // matches "config.xml" but not "ig.xml"; the first match in manifest order wins. Null is
      // returned when nothing matches.
      var sItem = pItemName.ToUpper();
      foreach (var manifestName in pAssembly.GetManifestResourceNames()) {
        if (manifestName.ToUpper().EndsWith("." + sItem)) {
          return pAssembly.GetManifestResourceStream(manifestName);
        }
      }

      return null;
    }

    /// <summary>
    /// Copies an embedded assembly resource to a file.
    /// </summary>
    /// <param name="pSourceAssembly">The name of the assembly where the resource is located.</param>
    /// <param name="pSourceItemName">The name of the resource to copy.</param>
    /// <param name="pDestFileName">The name of the file to create from the resource content.
    /// </param>
    /// <param name="pOverwrite">If true, overwrites an existing file having the same name.</param>
    public static void CopyFromAssembly(Assembly pSourceAssembly, string pSourceItemName, string pDestFileName, bool pOverwrite) {
      // Without overwrite an existing file is kept. A missing resource silently writes nothing.
      if (pOverwrite || !File.Exists(pDestFileName)) {
        var s = GetManifestItem(pSourceAssembly, pSourceItemName);
        if (s != null) { FileFns.WriteStream(pDestFileName, s); }
      }
    }

    /// <summary>
    /// Returns the data type of the members of the specified list.
    /// </summary>
    /// <param name="pValue">An object containing an enumeration of itmes.</param>
    /// <returns>The data type of the items contained in the enumeration.</returns>
    public static Type GetListItemType(object pValue) {
      if (pValue == null) { return null; }

      if (pValue.GetType().IsArray) {
        var et = pValue.GetType().GetElementType();
        return et;
      }

      IList pList;
      if (pValue is IList) {
        pList = (IList)pValue;

        // For a generic list the first closed type argument is returned even when the list is
        // empty. A non-generic list is judged by its first element, so a null first element
        // throws.
        if (pList.GetType().IsGenericType) {
          var argList = pList.GetType().GetGenericArguments();
          foreach (var argType in argList) {
            if (!argType.IsGenericParameter) {
              return argType;
            }
          }
        } else if (pList.Count > 0) {
          return pList[0].GetType();
        }

      } else if (pValue is IListSource) {
        var pLister = (IListSource)pValue;
        // This recurses on the IListSource's list. If GetList returns null, the result is null.
        return GetListItemType(pLister.GetList());
      }

      return null;
    }

    /// <summary>
    /// Returns the property having the supplied name.
    /// </summary>
    /// <param name="pType">The type for which to find the matching property.</param>
    /// <param name="pPropertyName">The name of the property to find.</param>
    /// <returns>The matching property.</returns>
    public static PropertyInfo GetProperty(Type pType, string pPropertyName) {
      return (PropertyInfo)TypeFns.FindPropertyOrField(pType, pPropertyName, true, false);
    }

    /// <summary>
    /// Returns the property having the supplied name.
    /// </summary>
    /// <param name="pType">The type for which to find the matching property.</param>
    /// <param name="pPropertyName">The name of the property to find.</param>
    /// <param name="flags">The binding flags to search with</param>
    /// <returns>The matching property.</returns>
    public static PropertyInfo GetProperty(Type pType, string pPropertyName, BindingFlags flags) {
      return (PropertyInfo)TypeFns.FindPropertyOrField(pType, pPropertyName, flags);
    }
    #endregion

    #region GetDelegate
    /// <summary>
    /// Returns a delegate that will execute the supplied signature and method name on the supplied type.
    /// </summary>
    /// <typeparam name="T">The delegate to return.</typeparam>
    /// <param name="pTypeName">The full name of the type.</param>
    /// <param name="pMethodName">The name of the method to execute on the type.</param>
		/// <param name="pSignature">The signature of the method (delegate type).</param>
    /// <returns>A delegate of type T.</returns>
    public static T GetDelegate<T>(string pTypeName, string pMethodName, Type[] pSignature) {

      // This throws if the type cannot be resolved.
      var type = GetLatestType(pTypeName, true, false);
      MethodInfo mi = null;
      if (pSignature != null) {
        mi = type.GetMethod(pMethodName, pSignature);
      }
      // When the signature lookup fails, this falls back to lookup by name only, which throws
      // AmbiguousMatchException for overloaded names. If mi is still null, CreateDelegate throws
      // because throwOnBindFailure is true.
      if (mi == null) {
        mi = type.GetMethod(pMethodName);
      }

      // The method must be static, because no target is passed.
      return (T)(Object)Delegate.CreateDelegate(typeof(T), mi, true);
    }
    #endregion

  }
}
