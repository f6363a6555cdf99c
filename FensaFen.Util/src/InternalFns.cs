using System;
using System.Reflection;

namespace FensaFen.Util {
  /// <summary>
  /// Internal FensaFen functions: the loading of FensaFen assemblies and types by name, so that an
  /// assembly is needed only when the feature that lives in it is used.
  /// </summary>
  public static partial class InternalFns {

    /// <summary>
    /// The name under which an FensaFen assembly is loaded: its simple name (no version or key).
    /// </summary>
    public static string GetFensaFenAssemblyName(string pAssemblyName) {
      return pAssemblyName.Trim();
    }

    /// <summary>
    /// Loads the named FensaFen assembly; on failure throws, or returns null when pThrowOnError is false.
    /// </summary>
    public static Assembly GetFensaFenAssembly(string pAssemblyName, bool pThrowOnError) {
      if (pAssemblyName == null) return null;
      try {
        return Assembly.Load(GetFensaFenAssemblyName(pAssemblyName));
      } catch {
        if (pThrowOnError) throw;
        return null;
      }
    }

    /// <summary>
    /// Returns the FensaFen type of the given full name from the assembly named by its namespace
    /// ("FensaFen.Rdb.RdbKey" from "FensaFen.Rdb"); on failure throws, or returns null when
    /// pThrowOnError is false.
    /// </summary>
    public static Type GetFensaFenType(string pTypeName, bool pThrowOnError) {
      if (pTypeName == null) return null;
      var dotIndex = pTypeName.LastIndexOf('.');
      if (dotIndex < 1 || pTypeName.Length - dotIndex < 2) return null;
      var assembly = GetFensaFenAssembly(pTypeName.Substring(0, dotIndex), pThrowOnError);
      if (assembly == null) return null;
      return assembly.GetType(pTypeName, pThrowOnError);
    }

    /// <summary>
    /// Whether the .NET 3.0 communication components (WCF, System.ServiceModel) can be loaded.
    /// </summary>
    public static bool IsNet30Installed() {
      try {
        return Assembly.Load("System.ServiceModel, Version=3.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089") != null;
      } catch {
        return false;
      }
    }
  }
}
