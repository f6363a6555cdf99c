using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FensaFen.Util {
  /// <summary>
  /// Reflection helpers: attributes, embedded files, list item types and the probing of assemblies
  /// for types that implement a contract.
  /// </summary>
  public static partial class ReflectionFns {

    public static Attribute GetAttribute(ICustomAttributeProvider pProvider, Type pAttributeType) {
      var attrs = pProvider.GetCustomAttributes(pAttributeType, true);
      return attrs.Length == 0 ? null : (Attribute)attrs[0];
    }

    public static T GetAttribute<T>(ICustomAttributeProvider pProvider) where T : Attribute {
      return (T)GetAttribute(pProvider, typeof(T));
    }

    /// <summary>Reads an embedded text file; the resource name is matched on its dotted suffix, ignoring case.</summary>
    public static string GetEmbeddedFile(Assembly pAssembly, string pEmbeddedFileName) {
      var suffix = "." + pEmbeddedFileName.ToUpperInvariant();
      foreach (var name in pAssembly.GetManifestResourceNames()) {
        if (name.ToUpperInvariant().EndsWith(suffix) || name.ToUpperInvariant() == pEmbeddedFileName.ToUpperInvariant()) {
          using (var reader = new StreamReader(pAssembly.GetManifestResourceStream(name))) {
            return reader.ReadToEnd();
          }
        }
      }
      throw new FensaFenException("Embedded file not found: {0} in {1}", pEmbeddedFileName, pAssembly.FullName);
    }

    /// <summary>The concrete types in the assembly that can be assigned to <paramref name="pType"/>.</summary>
    public static Type[] GetTypesImplementing(Type pType, Assembly pAssembly) {
      Type[] types;
      try {
        types = pAssembly.GetTypes();
      } catch (ReflectionTypeLoadException e) {
        types = e.Types.Where(t => t != null).ToArray();
      }
      return types.Where(t => !t.IsAbstract && !t.IsInterface && pType.IsAssignableFrom(t)).ToArray();
    }

    public static Type[] GetTypesImplementing(Type pType, IEnumerable<string> pAssemblyNames) {
      var result = new List<Type>();
      if (pAssemblyNames == null) return result.ToArray();
      foreach (var name in pAssemblyNames.Distinct()) {
        var assembly = GetAssembly(name);
        if (assembly != null) result.AddRange(GetTypesImplementing(pType, assembly));
      }
      return result.ToArray();
    }

    /// <summary>
    /// Probes the named assemblies (then, if asked and nothing was found, the other user assemblies
    /// loaded) and throws when more types are found than <paramref name="pCardinality"/> allows.
    /// </summary>
    public static Type[] GetTypesImplementing(Type pType, IEnumerable<string> pAssemblyNames, Cardinality pCardinality,
        bool pCheckUserAssembliesIfNotFound) {
      var result = GetTypesImplementing(pType, pAssemblyNames);
      if (result.Length == 0 && pCheckUserAssembliesIfNotFound) {
        result = GetUserAssemblies().SelectMany(a => GetTypesImplementing(pType, a)).Distinct().ToArray();
      }
      if (result.Length > 1 && (pCardinality & Cardinality.MoreThanOne) == 0) {
        throw new FensaFenException("More than one type implementing '{0}' was found: {1}", pType.FullName,
          CollectionFns.ToString(result, ", "));
      }
      return result;
    }

    public static Type GetTypeImplementing(Type pType, IEnumerable<string> pAssemblyNames, Cardinality pCardinality) {
      return GetTypeImplementing(pType, pAssemblyNames, pCardinality, false);
    }

    public static Type GetTypeImplementing(Type pType, IEnumerable<string> pAssemblyNames, Cardinality pCardinality,
        bool pCheckUserAssembliesIfNotFound) {
      return GetTypesImplementing(pType, pAssemblyNames, pCardinality, pCheckUserAssembliesIfNotFound).FirstOrDefault();
    }

    /// <summary>An instance of the one type in the named assemblies that implements <typeparamref name="T"/>, or the default.</summary>
    public static T GetInstanceImplementing<T>(IEnumerable<string> pAssemblyNames) {
      try {
        var type = GetTypeImplementing(typeof(T), pAssemblyNames, Cardinality.ZeroOrOne, false);
        if (type != null) return (T)Activator.CreateInstance(type);
      } catch (Exception e) {
        TraceFns.WriteLine("Unable to create an instance implementing " + typeof(T) + ": " + e.Message);
      }
      return default(T);
    }

    /// <summary>The loaded assemblies that are neither the framework's nor FensaFen's.</summary>
    public static Assembly[] GetUserAssemblies() {
      return AppDomain.CurrentDomain.GetAssemblies().Where(a => !IsSystemAssembly(a)).ToArray();
    }

    public static Assembly GetAssembly(string pAssemblyName) {
      if (String.IsNullOrEmpty(pAssemblyName)) return null;
      var loaded = AppDomain.CurrentDomain.GetAssemblies()
        .FirstOrDefault(a => String.Equals(a.GetName().Name, pAssemblyName, StringComparison.OrdinalIgnoreCase));
      if (loaded != null) return loaded;
      try {
        return Assembly.Load(pAssemblyName);
      } catch (Exception) {
        TraceFns.WriteLine("Info: Unable to load assembly: " + pAssemblyName);
        return null;
      }
    }

    /// <summary>Finds a type by its full name in the loaded assemblies, newest version first.</summary>
    public static Type GetLatestType(string pTypeName, bool pThrowOnError, bool pIgnoreCase) {
      var type = Type.GetType(pTypeName, false, pIgnoreCase);
      if (type != null) return type;
      foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().OrderByDescending(a => a.GetName().Version)) {
        type = assembly.GetType(pTypeName, false, pIgnoreCase);
        if (type != null) return type;
      }
      if (pThrowOnError) throw new FensaFenException("Unable to locate type: {0}", pTypeName);
      return null;
    }

    /// <summary>The item type of a list: its generic argument, its typed indexer or its first item.</summary>
    public static Type GetListItemType(object pValue) {
      if (pValue == null) return null;
      if (pValue is Type) return GetListItemTypeFromType((Type)pValue);
      var type = GetListItemTypeFromType(pValue.GetType());
      if (type != null && type != typeof(object)) return type;
      var list = pValue as IList;
      if (list != null && list.Count > 0 && list[0] != null) return list[0].GetType();
      return type;
    }

    private static Type GetListItemTypeFromType(Type pType) {
      if (pType.IsArray) return pType.GetElementType();
      var enumerable = pType.GetInterfaces().Concat(new[] { pType })
        .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
      if (enumerable != null) return enumerable.GetGenericArguments()[0];
      var indexer = pType.GetProperties().FirstOrDefault(p => p.Name == "Item" && p.GetIndexParameters().Length == 1
        && p.GetIndexParameters()[0].ParameterType == typeof(int) && p.PropertyType != typeof(object));
      return indexer == null ? null : indexer.PropertyType;
    }

    public static PropertyInfo GetProperty(Type pType, string pPropertyName) {
      return GetProperty(pType, pPropertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
    }

    /// <summary>Looks the property up on the type, then on its interfaces (a property hidden by 'new' takes the most derived).</summary>
    public static PropertyInfo GetProperty(Type pType, string pPropertyName, BindingFlags pFlags) {
      for (var type = pType; type != null; type = type.BaseType) {
        var prop = type.GetProperty(pPropertyName, pFlags | BindingFlags.DeclaredOnly);
        if (prop != null) return prop;
      }
      foreach (var iface in pType.GetInterfaces()) {
        var prop = iface.GetProperty(pPropertyName, pFlags);
        if (prop != null) return prop;
      }
      return null;
    }

    /// <summary>A delegate of type <typeparamref name="T"/> on a static method found by type name and signature.</summary>
    public static T GetDelegate<T>(string pTypeName, string pMethodName, Type[] pSignature) where T : class {
      var type = GetLatestType(pTypeName, true, false);
      var method = type.GetMethod(pMethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, pSignature, null);
      if (method == null) throw new FensaFenException("Unable to locate method {0}.{1}", pTypeName, pMethodName);
      return Delegate.CreateDelegate(typeof(T), method) as T;
    }

    /// <summary>The base types of the type, most derived first, stopping after <paramref name="pStopType"/>.</summary>
    public static Type[] GetBaseTypes(Type pType, Type pStopType) {
      var result = new List<Type>();
      for (var type = pType.BaseType; type != null; type = type.BaseType) {
        result.Add(type);
        if (type == pStopType) break;
      }
      return result.ToArray();
    }

    private static bool IsSystemAssembly(Assembly pAssembly) {
      var name = pAssembly.GetName().Name;
      return name == "mscorlib" || name == "System" || name.StartsWith("System.") || name.StartsWith("Microsoft.")
        || name.StartsWith("Mono.") || name.StartsWith("FensaFen.") || name.StartsWith("xunit") || name == "netstandard"
        || pAssembly.IsDynamic;
    }
  }
}
