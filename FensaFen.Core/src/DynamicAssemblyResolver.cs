using System;
using System.Collections.Generic;
using System.Reflection;

namespace FensaFen.Core {
  /// <summary>
  /// Hands the assemblies emitted for dynamic types back to the loader: Assembly.Load does not find
  /// an emitted assembly, so without this an assembly-qualified name that names a dynamic type (as
  /// a <see cref="TypeWrapper"/> read from the wire holds) could not be resolved.
  /// </summary>
  internal static class DynamicAssemblyResolver {

    public static void Register(Assembly assembly) {
      lock (__lock) {
        if (__assemblies.Count == 0) {
          AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }
        __assemblies[assembly.GetName().Name] = assembly;
      }
    }

    private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args) {
      var name = new AssemblyName(args.Name).Name;
      lock (__lock) {
        Assembly assembly;
        return __assemblies.TryGetValue(name, out assembly) ? assembly : null;
      }
    }

    private static readonly object __lock = new object();
    private static readonly Dictionary<string, Assembly> __assemblies = new Dictionary<string, Assembly>();
  }
}
