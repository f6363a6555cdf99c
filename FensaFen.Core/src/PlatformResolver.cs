/*
 * Finds and creates implementations of a requested type by scanning every type in a probe list of
 * assemblies, which Load fills with only the assembly that contains PlatformResolver. Resolve
 * takes the first non-interface type assignable to T and creates it through its parameterless
 * constructor, while CallStaticMethod finds a type by full name and invokes one of its static
 * methods by reflection. The constructor fills the probe list, and both methods read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using FensaFen.Core.Reflection;
using FensaFen.Core.Composition;

namespace FensaFen.Core {
  /// <summary>
  /// Resolves types from an id of the static launcher that activates the FensaFen.Core code. 
  /// </summary>
  internal class PlatformResolver : IPlatformResolver {
    public PlatformResolver() {
      _probeList = Load();
    }

    /// <summary>
    /// Resolves type.
    /// </summary>
    /// <typeparam name="T">Type of resolved type</typeparam>
    /// <param name="throwIfNotFound">Should we throw exception when type not found</param>
    /// <returns>Resolved type</returns>
    public T Resolve<T>(bool throwIfNotFound = true) {
      var typeInstances = 
          from a in _probeList
          from t in a.GetAllTypes()
          where typeof(T).IsAssignableFrom(t)
          where !ReflectionFns.GetTypeInfo(t).IsInterface
          select t;

      // The first match in probe-list and type order wins, and any later implementations are
      // ignored.
      var type = typeInstances.FirstOrDefault();

      if (type != null) {
        try {
          return (T) Activator.CreateInstance(type);
        } catch (Exception e) {
          // When throwIfNotFound is false, a failed construction is swallowed and execution falls
          // through to return default(T), which is null for reference types.
          if (throwIfNotFound)
            throw new NotSupportedException(string.Format("Type '{0}' not found", typeof(T).Name), e);
        }
      }

      if (throwIfNotFound)
        throw new NotSupportedException(string.Format("Type '{0}' not found", typeof(T).Name));

      return default(T);
    }

    public object CallStaticMethod(string typeName, string methodName, params object[] args) {
      // The name is compared with Type.FullName, so it must include the namespace, e.g.
      // "FensaFen.Core.ConsoleLogger".
      var type = _probeList.SelectMany(a => a.GetAllTypes().Where(t => t.FullName == typeName)).FirstOrDefault();
      var mi = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

      return mi.Invoke(null, args);
    }

    #region Private fields and methods

    private IList<Assembly> _probeList;

    private static IList<Assembly> Load() {
      var devforceEntryAssembly = typeof(PlatformResolver).GetAssembly();
      var probeList = new List<Assembly> {
        devforceEntryAssembly
      };
      return probeList;
    }

    [DebuggerNonUserCode]
    private static Assembly GetAssembly(string name) {
      try {
        return ReflectionExtensions.LoadAssembly(name);
      }
      catch {
        return null;
      }
    }

    #endregion
  }
}
