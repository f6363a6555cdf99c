using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
#if SILVERLIGHT
using System.Windows;
using System.ComponentModel.Composition.Hosting;
using FensaFen.Core.ComponentModel.DataAnnotations;
#else
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.Composition;
#endif

namespace FensaFen.Core {

  public static class ReflectionFns {

    #region File Access

    public static string GetEmbeddedFile(Assembly aAssembly, string embeddedFileName) {
      using (var s = GetManifestItem(aAssembly, embeddedFileName))
      using (var sr = new StreamReader(s)) {
        return sr.ReadToEnd();
      }
    }

    #endregion


    #region GetTypesImplementing methods

    private static Func<Type, Assembly, Type[]> _getTypesImplementingWithAssembly =
      MemoFns.Memoize<Type, Assembly, Type[]>((t, a) => GetTypesImplementingCore(t, a));
    private static Func<Type, string, Type[]> _getTypesImplementingWithString =
      MemoFns.Memoize<Type, string, Type[]>((t, s) => GetTypesImplementingCore(t, s));

    public static Type[] GetTypesImplementing(Type type, Assembly assembly) {
      return _getTypesImplementingWithAssembly(type, assembly);
    }

    public static Type[] GetTypesImplementing(Type type, string assemblyName) {
      return _getTypesImplementingWithString(type, assemblyName);
    }

    public static Type[] GetTypesImplementing(Type type, IEnumerable<Assembly> assemblies) {
      if (assemblies == null) return new Type[0];
      List<Assembly> validAssemblies = GetValidAssemblies(assemblies);
      var r = validAssemblies.SelectMany(a => _getTypesImplementingWithAssembly(type, a)).ToArray();
      return r;
    }

    private static List<Assembly> GetValidAssemblies(IEnumerable<Assembly> assemblies) {
      List<Assembly> validAssemblies;
      lock (__invalidAssemblies) {
        validAssemblies = assemblies.Except(__invalidAssemblies).ToList();
      }
      return validAssemblies;
    }

    private static List<string> __invalidAssemblyNames = new List<string>();
    private static List<Assembly> __invalidAssemblies = new List<Assembly>();

    public static Type[] GetTypesImplementing(Type type, IEnumerable<string> assemblyNames) {
      if (assemblyNames == null) return new Type[0];
      List<string> validAssemblyNames = GetValidAssemblyNames(assemblyNames);
      var r = validAssemblyNames.SelectMany(an => _getTypesImplementingWithString(type, an)).ToArray();
      return r;
    }

    private static List<string> GetValidAssemblyNames(IEnumerable<string> assemblyNames) {
      List<string> validAssemblies;
      lock (__invalidAssemblyNames) {
        validAssemblies = assemblyNames.Except(__invalidAssemblyNames).ToList();
      }
      return validAssemblies;
    }

    public static Type[] GetTypesImplementing(Type type, IEnumerable<string> probeAssemblyNames, Cardinality expectedCardinality, bool checkUserAssembliesIfNotFound) {
      var types = GetTypesImplementing(type, probeAssemblyNames).Where(t => t != type || !t.IsAbstract).ToArray();
      var valid = (types.Length == 0) && ((expectedCardinality & Cardinality.ZeroOrOne) > 0);
      valid = valid || ((types.Length == 1) && ((expectedCardinality & Cardinality.One) > 0));
      valid = valid || ((types.Length > 1) && ((expectedCardinality & Cardinality.ZeroOrMore) > 0));
      if (!valid) {
        throw new FensaFenException("GetTypesImplementing '{0}' returned an unexpected number of result types: {1}", type.FullName, types.Length);
      }
      return types;
    }

    public static Type GetTypeImplementing(Type type, IEnumerable<string> probeAssemblyNames, Cardinality expectedCardinality, bool checkUserAssembliesIfNotFound) {
      var types = GetTypesImplementing(type, probeAssemblyNames, expectedCardinality, checkUserAssembliesIfNotFound);
      return types.FirstOrDefault();
    }

    private static Type[] GetTypesImplementingCore(Type type, Assembly assembly) {
      if (type == null) {
        throw new ArgumentNullException("type");
      }
      if (assembly == null) {
        throw new ArgumentNullException("assembly");
      }
      var types =
          (from t in GetTypes(assembly)
           where type.IsAssignableFrom(t)
           select t).ToArray();
      return types;
    }

    private static Type[] GetTypesImplementingCore(Type type, string assemblyName) {
      var assembly = GetAssembly(assemblyName);
      if (assembly == null) {
        // A few of the dependent assemblies are optional, so a missing assembly is not logged here.
        return new Type[0];
      }
      return _getTypesImplementingWithAssembly(type, assembly);
    }

    #endregion

    #region Checked GetTypes, GetAssembly

    [System.Diagnostics.DebuggerNonUserCode]
    public static Assembly GetAssembly(string assemblyName) {
      lock (__invalidAssemblyNames) {
        if (__invalidAssemblyNames.Contains(assemblyName)) {
          return null;
        }
      }
      Assembly assembly;
      try {
        assembly = Assembly.Load(assemblyName);
      } catch (Exception e) {
        if (e is FileNotFoundException) {
          // Expected for most optional assemblies.
          TraceFns.WriteLine("Info: Unable to load assembly - file not found: " + assemblyName);
        } else {
          TraceFns.WriteLine("Info: Unable to load assembly: " + assemblyName);
        }
        lock (__invalidAssemblyNames) {
          __invalidAssemblyNames.Add(assemblyName);
        }
        return null;
      }
      return assembly;
    }

    internal static Type[] GetTypes(Assembly assembly) {
      lock (__invalidAssemblies) {
        if (__invalidAssemblies.Contains(assembly)) {
          return new Type[0];
        }
      }
      Type[] types;
      try {
        types = assembly.GetTypes();
      } catch (Exception e) {
        var ls = String.Empty;
        if (e is System.Reflection.ReflectionTypeLoadException) {
          ls = ((System.Reflection.ReflectionTypeLoadException)e).LoaderExceptions.ToAggregateString(". ");
        }
        TraceFns.WriteLine("Error: Unable to execute Assembly.GetTypes() for " + assembly.ToString() + "." + ls);
        lock (__invalidAssemblies) {
          __invalidAssemblies.Add(assembly);
        }
        return new Type[0];
      }
      return types;
    }
    #endregion GetTypes

    #region GetInstances methods

    public static object GetInstanceImplementing(Type type, IEnumerable<string> probeAssemblyNames) {
      try {
        var types = GetTypesImplementing(type, probeAssemblyNames, Cardinality.ZeroOrOne, false);

        foreach (var t in types) {
          try {
            return Activator.CreateInstance(t);
          } catch (Exception e) {
            TraceFns.WriteLine("Unable to create instance of " + t + " Exception: " + e);
          }
        }
      } catch (Exception ex) {
        TraceFns.WriteLine("Unable to locate an appropriate " + type + " - Exception: " + ex);
        return null;
      }
      return null;
    }

    public static IEnumerable GetInstancesImplementing(Type type, IEnumerable<string> probeAssemblyNames) {
      List<object> instances = new List<object>();
      try {
        var types = GetTypesImplementing(type, probeAssemblyNames, Cardinality.ZeroOrMore, false);
        foreach (var inst in types) {
          try {
            instances.Add(Activator.CreateInstance(inst));
          } catch (Exception e) {
            TraceFns.WriteLine("Unable to create instance of " + inst + " Exception: " + e);
          }
        }
      } catch (Exception ex) {
        TraceFns.WriteLine("Unable to locate an appropriate " + type + " - Exception: " + ex);
      }
      return instances;
    }

    public static T GetInstanceImplementing<T>(IEnumerable<string> probeAssemblyNames) {
      return (T)GetInstanceImplementing(typeof(T), probeAssemblyNames);
    }

    public static IEnumerable<T> GetInstancesImplementing<T>(IEnumerable<string> probeAssemblyNames) {
      IEnumerable eb = GetInstancesImplementing(typeof(T), probeAssemblyNames);
      var rb = eb.Cast<T>();
      return rb;
    }

    internal static IEnumerable<Type> GetTypes(IEnumerable<string> probeAssemblyNames) {
      var tys = probeAssemblyNames.Select(an => GetAssembly(an)).Where(a => a != null).SelectMany(a => GetTypes(a));
      return tys;
    }

    internal static IEnumerable<Type> GetTypes(IEnumerable<Assembly> probeAssemblies) {
      return probeAssemblies.SelectMany(a => GetTypes(a));
    }
    #endregion

    public static Type GetLatestType(string pTypeName, bool pThrowOnError, bool pIgnoreCase) {
      Type r = null;
      try {
        r = Type.GetType(pTypeName, false, pIgnoreCase);
        if (r == null) {
          // Type is something like myType+inner, assemblyname, we need to strip off assembly name so not version bound.
          var splits = pTypeName.Split(',');
          if (splits.Length >= 2) {
            var x = Assembly.Load(splits[1].Trim());
            if (x != null) {
              r = x.GetType(splits[0].Trim(), pThrowOnError);
            }
          }
        }
      } catch (Exception) {
        if (pThrowOnError) {
          throw;
        }
      }
      if (r == null) {
        if (pThrowOnError) {
          throw new FensaFenException("Unable to load type: {0}", pTypeName);
        }
      }
      return r;
    }

    public static Attribute GetAttribute(ICustomAttributeProvider provider, Type attributeType) {
      if (provider == null) {
        throw new ArgumentNullException("pProvider");
      }
      var attrs = provider.GetCustomAttributes(attributeType, true);


      return (Attribute)attrs.FirstOrDefault();

    }

    public static T GetAttribute<T>(ICustomAttributeProvider provider) where T : Attribute {
      if (provider == null) {
        throw new ArgumentNullException("provider");
      }
      var attrs = provider.GetCustomAttributes(typeof(T), true);
      return (T)attrs.FirstOrDefault();
    }

    [Obsolete("The checkMetadataType parameter is obsolete and is no longer needed. Use an overload without this parameter. ")]
    public static T GetAttribute<T>(Type type, bool checkMetadataType) where T : Attribute {
      if (type == null) {
        throw new ArgumentNullException("type");
      }
      var attr = GetAttribute<T>(type);
      return attr;
    }

    [Obsolete("The checkMetadataType parameter is obsolete and is no longer needed. Use an overload without this parameter. ")]
    public static T GetAttribute<T>(ICustomAttributeProvider provider, bool checkMetadataType) where T : Attribute {
      if (provider == null) {
        throw new ArgumentNullException("provider");
      }
      return (T)GetAttribute(provider, typeof(T));
    }

    [Obsolete("The checkMetadataType parameter is obsolete and is no longer needed. Use an overload without this parameter. ")]
    public static Attribute GetAttribute(ICustomAttributeProvider provider, Type attributeType, bool checkMetadataType) {
      if (provider == null) {
        throw new ArgumentNullException("provider");
      }
      var attr = GetAttribute(provider, attributeType);
      return attr;
    }

    public static Type GetMetadataType(Type type) {
      var metaAttr = GetAttribute<MetadataTypeAttribute>(type);
      if (metaAttr == null) return null;
      var metaType = metaAttr.MetadataClassType;
      return metaType;
    }

    public static Stream GetManifestItem(Assembly pAssembly, string pItemName) {
      if (pAssembly == null) {
        throw new ArgumentNullException("pAssembly");
      }
      if (pItemName == null) {
        throw new ArgumentNullException("pItemName");
      }
      string itemNameStr = pItemName.ToUpper();
      foreach (var manifestResourceName in pAssembly.GetManifestResourceNames()) {
        if (manifestResourceName.ToUpper().EndsWith("." + itemNameStr)) {
          return pAssembly.GetManifestResourceStream(manifestResourceName);
        }
      }
      return null;
    }

    public static void CopyFromAssembly(Assembly pSourceAssembly, string pSourceItemName, string pDestFileName, bool pOverwrite) {
			if (pOverwrite || !File.Exists(pDestFileName)) {
				var manifestStream = GetManifestItem(pSourceAssembly, pSourceItemName);
				FileFns.WriteStream(pDestFileName, manifestStream);
			}
		}

		public static Type GetListItemType(object pValue) {
      if (pValue == null) {
        return null;
      }
      if (pValue.GetType().IsArray) {
        return pValue.GetType().GetElementType();
      }
      if (pValue is IList) {
        var list = (IList)pValue;
        if (list.GetType().IsGenericType) {
          Type[] ts = list.GetType().GetGenericArguments();
          foreach (var type in ts) {
            if (!type.IsGenericParameter) {
              return type;
            }
          }
        } else {
          if (list.Count > 0) {
            return list[0].GetType();
          }
        }
      }
      return null;
    }

    public static PropertyInfo GetProperty(Type pType, string pPropertyName) {
      return (PropertyInfo)TypeFns.FindPropertyOrField(pType, pPropertyName, true, false);
    }

    public static PropertyInfo GetProperty(Type pType, string pPropertyName, BindingFlags flags) {
      return (PropertyInfo)TypeFns.FindPropertyOrField(pType, pPropertyName, flags);
    }
    /// <summary>
    /// Retrieve a delegate of the corresponding type for the specified type and method.
    /// </summary>
    /// <typeparam name="T">The delegate type</typeparam>
    /// <param name="pTypeName">The assembly qualified name of the target type</param>
    /// <param name="pMethodName">The method name with must be a static method</param>
    /// <param name="pSignature">The explicit method signature (optional), pass null if wanting the first matching name.</param>
    /// <returns></returns>
    public static T GetDelegate<T>(string pTypeName, string pMethodName, Type[] pSignature) {
      var t = ReflectionFns.GetLatestType(pTypeName, true, false);

      MethodInfo m = null;
      if (pSignature != null) {
        m = t.GetMethod(pMethodName, pSignature);
      }
      if (m == null) {
        m = t.GetMethod(pMethodName);
      }

      return (T)(object)Delegate.CreateDelegate(typeof(T), m, true);
    }

  }
}
