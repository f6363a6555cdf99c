namespace FensaFen.Core.Reflection {
  using System;
  using System.Diagnostics;
  using System.Reflection;
  using System.IO;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime;

  /// <summary>
  /// Shared reflection helpers. Results of type scans are memoized, while assemblies and names that
  /// failed to load are kept in separate lists so every later call skips them.
  /// </summary>
  public static class ReflectionFns {

    /// <summary>
    /// Returns the <see cref="TypeInfo"/> for this <c>Type</c>.
    /// </summary>
    /// <remarks>Use this in cross-platform programming where <see cref="System.Reflection.IntrospectionExtensions.GetTypeInfo"/> is not available.</remarks>
    /// <param name="type">This <c>Type</c>.</param>
    /// <returns>The <c>TypeInfo</c> for this <c>Type</c>.</returns>
    public static System.Reflection.TypeInfo GetTypeInfo(this System.Type type) {
      // This extension keeps the GetTypeInfo call syntax available by forwarding to the framework
      // method.
      return  System.Reflection.IntrospectionExtensions.GetTypeInfo(type);
    }


    public static String GetEmbeddedFile(Assembly aAssembly, String embeddedFileName) {
      var stream = GetManifestItem(aAssembly, embeddedFileName);
      String result;
      // Disposing the reader also disposes the manifest stream.
      using (var sr = new StreamReader(stream)) {
        result = sr.ReadToEnd();
      }
      return result;
    }

    /// <summary>
    /// Returns an Embedded Resource from an assembly as a Stream.
    /// </summary>
    /// <param name="pAssembly">The source assembly</param>
    /// <param name="pItemName">The name of the file to read</param>
    /// <returns>The manifest item as a stream</returns>
    public static Stream GetManifestItem(Assembly pAssembly, string pItemName) {
      if (pAssembly == null) {
        throw new ArgumentNullException("pAssembly");
      }
      if (pItemName == null) {
        throw new ArgumentNullException("pItemName");
      }

      // Case insensitive comparison
      var fNmUp = pItemName.ToUpper();
      var lst = pAssembly.GetManifestResourceNames();
      for (var i = 0; i < lst.Length; i++) {
        // The match is on a dot-separated suffix, ignoring case, and the first listed resource
        // wins. For example, "sql.txt" matches "App.Scripts.SQL.TXT" but not
        // "App.Scripts.mysql.txt".
        if (lst[i].ToUpper().EndsWith("." + fNmUp)) {
          return pAssembly.GetManifestResourceStream(lst[i]);
        }
      }
      // Null means no resource ended with the name. CopyFromAssembly checks for this, but
      // GetEmbeddedFile passes the result straight on.
      return null;
    }

    /// <summary>
    /// Gets an array of <see cref="Type"/> objects, based on the <paramref name="type"/> parameter,
    /// within a specific <paramref name="assembly"/>.
    /// </summary>
    /// <param name="type">The type on which to qualify results.</param>
    /// <param name="assembly">The assembly in which to look for results.</param>
    /// <returns>An array of <c>Type</c> objects.</returns>
    /// <remarks>Note that a <c>null</c> result, due to a missing <paramref name="type"/> or <paramref name="assembly"/>,
    /// is always replaced with an empty array of <c>Type</c> objects.</remarks>
    public static Type[] GetTypesImplementing(Type type, Assembly assembly) {
      return _getTypesImplementingWithAssembly(type, assembly);
    }

    /// <summary>
    /// Gets an array of <see cref="Type"/> objects, based on the <paramref name="type"/> parameter,
    /// within a specific <paramref name="assemblyName"/>.
    /// </summary>
    /// <param name="type">The type on which to qualify results.</param>
    /// <param name="assemblyName">The assembly name in which to look for results.</param>
    /// <returns>An array of <c>Type</c> objects.</returns>
    /// <remarks>Note that a <c>null</c> result, due to a missing <paramref name="type"/> or <paramref name="assemblyName"/>,
    /// is always replaced with an empty array of <c>Type</c> objects.</remarks>
    public static Type[] GetTypesImplementing(Type type, string assemblyName) {
      return _getTypesImplementingWithString(type, assemblyName);
    }


    /// <summary>
    /// Gets an array of <see cref="Type"/> objects, based on the
    /// <paramref name="type"/> parameter, within a specific set of assemblies.
    /// </summary>
    /// <param name="type">The type on which to qualify results.</param>
    /// <param name="assemblies">The sequence of assemblies in which to look for results.</param>
    /// <returns>An array of <c>Type</c> objects.</returns>
    /// <remarks>Note that a <c>null</c> result, due to a missing <paramref name="type"/> or <paramref name="assemblies"/>,
    /// is always replaced with an empty array of <c>Type</c> objects.</remarks>
    public static Type[] GetTypesImplementing(Type type, IEnumerable<Assembly> assemblies) {
      if (assemblies == null) {
        return new Type[0];
      }
      var validAssemblies = GetValidAssemblies(assemblies);
      var results = validAssemblies.SelectMany(a => _getTypesImplementingWithAssembly(type, a)).ToArray();
      return results;
    }

    /// <summary>
    /// Gets an array of <see cref="Type"/> objects, based on the
    /// <paramref name="type"/> parameter, within a specific set of assemblies.
    /// </summary>
    /// <param name="type">The type on which to qualify results.</param>
    /// <param name="assemblyNames">The string array of assembly names in which to search.</param>
    /// <returns>An array of <c>Type</c> objects.</returns>
    /// <remarks>Note that a <c>null</c> result, due to a missing <paramref name="type"/> or <paramref name="assemblyNames"/>,
    ///          is always replaced with an empty array of <c>Type</c> objects.</remarks>
    public static Type[] GetTypesImplementing(Type type, IEnumerable<string> assemblyNames) {
      if (assemblyNames == null) {
        return new Type[0];
      }
      var validAssemblyNames = GetValidAssemblyNames(assemblyNames);
      var results = validAssemblyNames.SelectMany(an => _getTypesImplementingWithString(type, an)).ToArray();
      return results;
    }

    /// <summary>
    /// Gets an array of <see cref="Type"/> objects, based on the
    /// <paramref name="type"/> parameter, within a specific set of assemblies.
    /// </summary>
    /// <param name="type">The type on which to qualify results.</param>
    /// <param name="probeAssemblyNames">The string array of assembly names to probe.</param>
    /// <param name="expectedCardinality">The expected cardinality, with respect to variance in the results.</param>
    /// <param name="checkUserAssembliesIfNotFound">If <c>true</c>, and no results are uncovered, other assemblies within the user execution space will be tested, as alternatives.</param>
    /// <returns>An array of <c>Type</c> objects.</returns>
    /// <remarks>Note that a <c>null</c> result, due to a missing <paramref name="type"/> or <paramref name="probeAssemblyNames"/>,
    /// is always replaced with an empty array of <c>Type</c> objects.</remarks>
    public static Type[] GetTypesImplementing(Type type, IEnumerable<string> probeAssemblyNames, Cardinality expectedCardinality, bool checkUserAssembliesIfNotFound) {
      // Names already recorded as unloadable are dropped before the search.
      var result = GetTypesImplementing(type, probeAssemblyNames);
      // The fallback scan runs only when the named assemblies gave nothing. It passes false, so
      // the framework's own DevForce-product assemblies are left out of it.
      if (checkUserAssembliesIfNotFound && result.Length == 0) {
        result = GetTypesImplementing(type, GetUserAssemblies(false));
      }

      // The cardinality flags are tested one by one against the actual count. For example, 2
      // results with only ExactlyOne set fail every check and throw, and 0 results are accepted
      // only when the ZeroOrOne bit is present.
      var okay = (result.Length == 0 && (expectedCardinality & Cardinality.ZeroOrOne) == Cardinality.ZeroOrOne);
      okay = okay || (result.Length == 1 && (expectedCardinality & Cardinality.ExactlyOne) == Cardinality.ExactlyOne);
      okay = okay || (result.Length > 1 && (expectedCardinality & Cardinality.OneOrMore) == Cardinality.OneOrMore);

      if (!okay) {
        throw new FensaFenException("GetTypesImplementing '{0}' returned an unexpected number of result types: {1}",
            type.FullName, result.Length);
      }
      return result;
    }

    /// <summary>
    /// Gets the first <c>Type</c> object, based on the
    /// <paramref name="type"/> parameter, within a specific set of assemblies.
    /// </summary>
    /// <param name="type">The type on which to qualify results.</param>
    /// <param name="probeAssemblyNames">The string array of assembly names to probe.</param>
    /// <param name="expectedCardinality">The expected cardinality, with respect to variance in the results.</param>
    /// <param name="checkUserAssembliesIfNotFound">If <c>true</c>, and no results are uncovered, other assemblies within the user execution space will be tested, as alternatives.</param>
    /// <returns>A nullable <c>Type</c> object.</returns>
    /// <remarks>Note that a <c>null</c> result, due to a missing <paramref name="type"/> or <paramref name="probeAssemblyNames"/>,
    /// is always replaced with a <c>null</c> value.</remarks>
    public static Type GetTypeImplementing(Type type, IEnumerable<string> probeAssemblyNames, Cardinality expectedCardinality, bool checkUserAssembliesIfNotFound) {
      var result = GetTypesImplementing(type, probeAssemblyNames, expectedCardinality, checkUserAssembliesIfNotFound);
      return result.FirstOrDefault(); // returns the first, or default for any edge cases.
    }

    public static Object GetInstanceImplementing(Type type, IEnumerable<string> probeAssemblyNames) {
      try {
        // With ZeroOrOne, more than one matching type throws. That exception is caught below and
        // traced, and null is returned.
        var types = GetTypesImplementing(type, probeAssemblyNames, Cardinality.ZeroOrOne, false);
        // The first type that can be constructed wins. Types that fail construction, for example
        // ones without a public parameterless constructor, are traced and skipped.
        foreach (var ltype in types) {
          try {
            return Activator.CreateInstance(ltype);
          } catch (Exception ex) {
            TraceFns.WriteLine("Unable to create instance of " + ltype + " Exception: " + ex);
          }
        }
      } catch (Exception ex) {
        TraceFns.WriteLine("Unable to locate an appropriate " + type.ToString() + " - Exception: " + ex);
      }
      return null;
    }

    public static System.Collections.IEnumerable GetInstancesImplementing(Type type, IEnumerable<string> probeAssemblyNames) {
      var instList = new List<Object>();
      try {
        // Every type is attempted, and each one that fails to construct is traced and omitted from
        // the list.
        var types = GetTypesImplementing(type, probeAssemblyNames, Cardinality.ZeroOrMore, false);
        foreach (var ltype in types) {
          try {
            instList.Add(Activator.CreateInstance(ltype));
          } catch (Exception ex) {
            TraceFns.WriteLine("Unable to create instance of " + ltype + " Exception: " + ex);
          }
        }
      } catch (Exception ex) {
        TraceFns.WriteLine("Unable to locate an appropriate " + type.ToString() + " - Exception: " + ex);
      }
      return instList;
    }

    public static T GetInstanceImplementing<T>(IEnumerable<string> probeAssemblyNames) {
      return (T)GetInstanceImplementing(typeof(T), probeAssemblyNames);
    }

    public static IEnumerable<T> GetInstancesImplementing<T>(IEnumerable<string> probeAssemblyNames) {
      var obj = GetInstancesImplementing(typeof(T), probeAssemblyNames);
      // Cast is lazy, so an element of the wrong type throws only when enumerated.
      return obj.Cast<T>();
    }

    internal static IEnumerable<Tuple<Attribute, Assembly>> GetTypeLevelAttributes(Type attributeType, IEnumerable<Assembly> assemblies) {
      if (assemblies == null) {
        return Enumerable.Empty<Tuple<Attribute, Assembly>>();
      }
      var validAssemblies = GetValidAssemblies(assemblies);
      var results =
          validAssemblies.SelectMany(
              assm => _getTypeAttributesWithinAssembly(attributeType, assm).Select(attr => Tuple.Create(attr, assm)));
      return results;
    }

    /// <summary>
    /// These caches key on the (type, assembly) or (type, name) pair. A second call with the same
    /// pair returns the cached result without scanning again.
    /// </summary>
    private static Func<Type, Assembly, List<Attribute>> _getTypeAttributesWithinAssembly = MemoFns.Memoize<Type, Assembly, List<Attribute>>(
        (attr, assm) => GetTypeAttributesWithinAssemblyCore(attr, assm));
    private static Func<Type, Assembly, Type[]> _getTypesImplementingWithAssembly = MemoFns.Memoize<Type, Assembly, Type[]>((t, a) => GetTypesImplementingCore(t, a));
    private static Func<Type, string, Type[]> _getTypesImplementingWithString = MemoFns.Memoize<Type, string, Type[]>((t, s) => GetTypesImplementingCore(t, s));

    // these are transient errors and so are omitted from any memoization results
    private static List<string> __invalidAssemblyNames = new List<string>();
    private static List<Assembly> __invalidAssemblies = new List<Assembly>();

    private static List<Attribute> GetTypeAttributesWithinAssemblyCore(Type attributeType, Assembly assembly) {
      // Distinct collapses equal attribute instances found on several types.
      var result = GetTypes(assembly).SelectMany(t => t.GetAttributes(attributeType, true).Cast<Attribute>()).Distinct().ToList();
      return result;
    }

    private static Type[] GetTypesImplementingCore(Type type, Assembly assembly) {
      if (type == null) {
        throw new ArgumentNullException("type");
      }
      if (assembly == null) {
        throw new ArgumentNullException("assembly");
      }
      // IsAssignableFrom also matches the contract type itself, derived interfaces and abstract
      // types if they live in this assembly. Callers that create instances may receive such types.
      var result = GetTypes(assembly).Where(t => type.IsAssignableFrom(t)).ToArray();
      return result;
    }

    private static Type[] GetTypesImplementingCore(Type type, string assemblyName) {
      var assembly = GetAssembly(assemblyName);
      if (assembly == null) {
        // An unloadable name gives an empty array, and that empty array is itself cached for this
        // pair.
        return new Type[0];
      }
      // Name lookups resolve to an assembly and then reuse the per-assembly cache, so a name and
      // its loaded assembly share one scan.
      return _getTypesImplementingWithAssembly(type, assembly);
    }

    private static List<Assembly> GetValidAssemblies(IEnumerable<Assembly> assemblies) {
      List<Assembly> validAssemblies;
      lock (__invalidAssemblies) {
        // Except gives set semantics, so duplicates in the input are collapsed as well as
        // known-bad entries removed.
        validAssemblies = assemblies.Except(__invalidAssemblies).ToList();
      }
      return validAssemblies;
    }

    private static List<string> GetValidAssemblyNames(IEnumerable<string> assemblyNames) {
      List<string> validAssemblyNames;
      lock (__invalidAssemblyNames) {
        // Except compares names as plain strings, so different spellings of the same assembly are
        // not matched.
        validAssemblyNames = assemblyNames.Except(__invalidAssemblyNames).ToList();
      }
      return validAssemblyNames;
    }

    internal static IEnumerable<Type> GetTypes(Assembly assembly) {
      // '__invalidAssemblies.Contains' calls consume a lot of processing
      // so we do a lock even if the list is empty.
      lock (__invalidAssemblies) {
        if (__invalidAssemblies.Contains(assembly)) {
          return new Type[0];
        }
      }

      try {
        return assembly.GetAllTypes();
      } catch (Exception ex) {
        var loaderEx = String.Empty;
        if (ex is ReflectionTypeLoadException) {
          loaderEx = ((ReflectionTypeLoadException)ex).LoaderExceptions.ToAggregateString(". ");
        }
        // The loader exceptions are appended so the trace shows which dependent types failed.
        TraceFns.WriteLine("Error: Unable to execute Assembly.GetTypes() for " + assembly.ToString() + "." + loaderEx);
        // The assembly is marked invalid, and later GetTypes calls return an empty array without
        // retrying.
        lock (__invalidAssemblies) {
          __invalidAssemblies.Add(assembly);
        }
        return new Type[0];
      }
    }

    /// <summary>
    /// The debugger treats this as non-user code, so just-my-code stepping passes over the expected
    /// load failures.
    /// </summary>
    [DebuggerNonUserCode]
    public static Assembly GetAssembly(string assemblyName) {
      // '__invalidAssemblyNames.Contains' calls consume a lot of processing
      // so we do a lock even if the list is empty.
      lock (__invalidAssemblyNames) {
        if (__invalidAssemblyNames.Contains(assemblyName)) {
          return null;
        }
      }

      Assembly result;
      try {
        result = assemblyName.LoadAssembly();
      } catch (Exception ex) {
        if (ex is System.IO.FileNotFoundException) {
          TraceFns.WriteLine("Info: Unable to load assembly - file not found: " + assemblyName);
        } else {
          TraceFns.WriteLine("Info: Unable to load assembly: " + assemblyName);
        }
        // The name is marked invalid for the rest of the process, so a later call never retries it
        // even if the file appears.
        lock (__invalidAssemblyNames) {
          __invalidAssemblyNames.Add(assemblyName);
        }
        return null;
      }
      return result;
    }

    internal static IEnumerable<Type> GetTypes(IEnumerable<string> probeAssemblyNames) {
      var assemblies = probeAssemblyNames.Select(an => GetAssembly(an)).Where(a => a != null);
      var types = assemblies.SelectMany(a => GetTypes(a));
      return types;
    }

    internal static IEnumerable<Type> GetTypes(IEnumerable<Assembly> probeAssemblies) {
      var types = probeAssemblies.SelectMany(a => GetTypes(a));
      return types;
    }

    public static Type GetLatestType(string pTypeName, bool pThrowOnError, bool pIgnoreCase) {
      Type ll_Type = null;
      try {
        // Type.GetType with false returns null rather than throwing for an unknown or unloaded
        // type.
        ll_Type = Type.GetType(pTypeName, false);
        if (ll_Type == null) {
          // This fallback handles "TypeName, AssemblyName". For example, "Ns.Foo, MyLib" loads
          // "MyLib" and asks it for "Ns.Foo". Parts after the second comma, such as a version, are
          // ignored.
          var ll_PropSplit = pTypeName.Split(',');
          if (ll_PropSplit.Length >= 2) {
            var ll_Assm = ll_PropSplit[1].Trim().LoadAssembly();
            if (ll_Assm != null) {
              ll_Type = ll_Assm.GetType(ll_PropSplit[0].Trim(), pThrowOnError, pIgnoreCase);
            }
          }
        }
      } catch (Exception) {
        // When errors are not wanted, any failure leaves the result null.
        if (pThrowOnError) {
          // Re-throw it
          throw;
        }
      }
      if ((ll_Type == null) & pThrowOnError) {
        throw new FensaFenException("Unable to load type: {0}", pTypeName);
      }
      return ll_Type;
    }

    #region Code for Values

    public static Type GetListItemType(Object pValue) {
      if (pValue == null) { return null; }
      // Arrays report their element type even when they are empty.
      if (pValue.GetType().IsArray) {
        return pValue.GetType().GetElementType();
      } else {
        if (pValue is System.Collections.IList) {
          var ll_List = (System.Collections.IList)pValue;
          var ltypeInfo = ll_List.GetType().GetTypeInfo();
          if (ltypeInfo.IsGenericType) {
            var ltypeArgs = ltypeInfo.GenericTypeArguments;
            // The first closed generic argument is taken as the item type.
            foreach (var lt in ltypeArgs) {
              if (!lt.IsGenericParameter) {
                return lt;
              }
            }
          } else {
            // Non-generic lists fall back to the runtime type of the first element, so an empty
            // list gives null.
            if (ll_List.Count > 0) {
              return ll_List[0].GetType();
            }
          }
        } else {
          if (pValue is System.ComponentModel.IListSource) {
            var ll_ListSource = (System.ComponentModel.IListSource)pValue;
            // A list source is unwrapped and its inner list is inspected recursively.
            return GetListItemType(ll_ListSource.GetList());
          }
        }
      }
      return null;
    }

    #endregion

    public static PropertyInfo GetProperty(Type pType, string pPropertyName) {
      return (PropertyInfo)TypeFns.FindPropertyOrField(pType, pPropertyName, true, false);
    }

    public static PropertyInfo GetProperty(Type pType, string pPropertyName, BindingFlags flags) {
      return (PropertyInfo)TypeFns.FindPropertyOrField(pType, pPropertyName, flags);
    }

    public static T GetDelegate<T>(string pTypeName, string pMethodName, Type[] pSignature) {
      var lType = GetLatestType(pTypeName, true, false);
      MethodInfo lm = null;
      // A signature search is tried first. The name-only lookup is the fallback when no signature
      // is given or none matched.
      if (pSignature != null) {
        lm = TypeFns.FindMethod(lType, pMethodName, pSignature);
      }
      if (lm == null) {
        lm = lType.GetMethod(pMethodName);
      }
      return (T)(Object)lm.CreateDelegate(typeof(T));
    }

    public static void CopyFromAssembly(Assembly pSourceAssembly, string pSourceItemName, string pDestFileName, bool pOverwrite) {
      // An existing destination file is left untouched unless overwrite is requested.
      if (pOverwrite || (!File.Exists(pDestFileName))) {
        var lStrm = GetManifestItem(pSourceAssembly, pSourceItemName);
        if (lStrm != null) {
          FileFns.WriteStream(pDestFileName, lStrm);
        }
      }
    }

    public static Assembly[] GetUserAssemblies(bool includeFensaFen) {
      var lst = new List<Assembly>();
      var assms = AppDomain.CurrentDomain.GetAssemblies();
      foreach (var assm in assms) {
        try {
          // Prefix checks on the full name exclude the runtime, framework and tool assemblies
          // without loading any attributes.
          if (assm.FullName.StartsWith("mscorlib")) continue;
          if (assm.FullName.StartsWith("System.")) continue;
          if (assm.FullName.StartsWith("Microsoft")) continue;
          if (assm.FullName.StartsWith("EnvDTE")) continue;
          if (assm.FullName.StartsWith("EntityFramework")) continue;
          if (assm.FullName.StartsWith("Anonymously Hosted")) continue;
          // Dynamic and location-less assemblies are skipped unless their name marks them as generated by the framework.
          if (!assm.FullName.Contains("_FensaFen")) {
            if (assm is System.Reflection.Emit.AssemblyBuilder) continue;
            // Assemblies loaded from memory have an empty Location.
            if (assm.Location.Length == 0) continue;
          }
          var attr = assm.GetAttribute<AssemblyCompanyAttribute>(true);
          if (attr != null) {
            if (attr.Company.StartsWith("Microsoft")) continue;
            // A FensaFen-company assembly is skipped only when its product also starts with
            // DevForce. Other FensaFen products are still included.
            if (!includeFensaFen && attr.Company.StartsWith("FensaFen")) {
              var attr2 = assm.GetAttribute<AssemblyProductAttribute>(true);
              if (attr2 != null && attr2.Product.StartsWith("DevForce")) continue;
            }
          }
        } catch {
          continue;
        }
        lst.Add(assm);
      }
      return lst.ToArray();
    }

  }
}
