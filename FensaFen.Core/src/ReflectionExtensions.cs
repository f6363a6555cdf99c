using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FensaFen.Core {
  /// <summary>
  /// Extension methods on assemblies, types and other attribute providers.
  /// </summary>
  public static class ReflectionExtensions {

    /// <summary>
    /// Loads an assembly by its (simple or full) name.
    /// </summary>
    public static Assembly LoadAssembly(this string assemblyName) {
      return Assembly.Load(assemblyName);
    }

    /// <summary>
    /// The assembly that defines the type.
    /// </summary>
    public static Assembly GetAssembly(this Type type) {
      return type.Assembly;
    }

    /// <summary>
    /// All the types of the assembly.
    /// </summary>
    public static IEnumerable<Type> GetAllTypes(this Assembly assembly) {
      return assembly.GetTypes();
    }

    /// <summary>
    /// The first attribute of type T on the provider, or null.
    /// </summary>
    public static T GetAttribute<T>(this ICustomAttributeProvider provider, bool inherit = false) where T : Attribute {
      return provider.GetCustomAttributes(typeof(T), inherit).OfType<T>().FirstOrDefault();
    }

    /// <summary>
    /// The attributes of type T on the provider.
    /// </summary>
    public static IEnumerable<T> GetAttributes<T>(this ICustomAttributeProvider provider, bool inherit = false) where T : Attribute {
      return provider.GetCustomAttributes(typeof(T), inherit).OfType<T>();
    }

    /// <summary>
    /// The attributes of the given type on the provider.
    /// </summary>
    public static IEnumerable<Attribute> GetAttributes(this ICustomAttributeProvider provider, Type attributeType, bool inherit) {
      return provider.GetCustomAttributes(attributeType, inherit).OfType<Attribute>();
    }

    /// <summary>
    /// The item type of the list (see <see cref="ReflectionFns.GetListItemType"/>).
    /// </summary>
    public static Type GetListItemType(this IList list) {
      return ReflectionFns.GetListItemType(list);
    }
  }
}
