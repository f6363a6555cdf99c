using System;
using System.Reflection;

namespace FensaFen.Util {
  /// <summary>
  /// Loads FensaFen assemblies and types by name. Assemblies are loaded by their simple name (the
  /// builds here carry no strong name).
  /// </summary>
  internal static class InternalFns {

    public static Assembly GetFensaFenAssembly(string pAssemblyName, bool pThrowOnError) {
      if (pAssemblyName == null) return null;
      try {
        return Assembly.Load(pAssemblyName);
      } catch {
        if (pThrowOnError) throw;
      }
      return null;
    }

    /// <summary>The assembly is taken to share the type's namespace: "A.B.C" is looked up in assembly "A.B".</summary>
    public static Type GetFensaFenType(string pTypeName, bool pThrowOnError) {
      if (pTypeName == null) return null;
      int i = pTypeName.LastIndexOf(".");
      if (i < 1) return null;
      if (pTypeName.Length - i < 2) return null;
      Assembly assembly = GetFensaFenAssembly(pTypeName.Substring(0, i), pThrowOnError);
      if (assembly == null) return null;
      return assembly.GetType(pTypeName, pThrowOnError);
    }
  }
}
