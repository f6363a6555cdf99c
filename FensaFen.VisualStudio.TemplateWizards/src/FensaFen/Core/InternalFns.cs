using System;
using System.Linq;
using System.Reflection;
using FensaFen.Core.Reflection;

namespace FensaFen.Core {
  internal static partial class InternalFns {
    /// <summary>
    /// Appended to generated dynamic assembly names.
    /// </summary>
    public const string DynamicAssemblyNameSuffix = "_FensaFen";

    /// <summary>
    /// Appended to a bare assembly name; empty, since FensaFen assemblies load by simple name
    /// (no version or public key token).
    /// </summary>
    public const string FensaFenAssemblyExtn = "";

    /// <summary>
    /// Return an assembly with the specified version, preferring an FensaFen-signed version.
    /// </summary>
    /// <param name="assemblyName">The assemblyname to locate - without the version information.</param>
    /// <param name="throwOnError">If true, rethrow any exception otherwise swallow.</param>
    /// <returns>An Assembly or null.</returns>
    [System.Diagnostics.DebuggerNonUserCode]
    public static System.Reflection.Assembly GetFensaFenAssembly(string assemblyName, bool throwOnError) {
      // A null name yields null even when throwOnError is true.
      if (assemblyName == null) {
        return null;
      }
      var assyFullName = GetFensaFenAssemblyName(assemblyName);
      try {
        return ReflectionExtensions.LoadAssembly(assyFullName);
      } catch (Exception e) {
        // When throwOnError is false, any load failure becomes a null return.
        if (throwOnError) {
          throw;
        }
      }
      return null;
    }

    /// <summary>
    /// Return a type from the assembly named by its namespace, preferring an FensaFen-signed version.
    /// </summary>
    /// <param name="typeName">The full name of the type to locate.</param>
    /// <param name="throwOnError">If true, rethrow any exception otherwise swallow.</param>
    /// <returns>A Type or null.</returns>
    public static System.Type GetFensaFenType(string typeName, bool throwOnError) {
      if (typeName == null) return null;
      // The assembly is assumed to share the type's namespace, e.g. "A.B.C" loads assembly "A.B"
      // and then looks up type "A.B.C".
      var i = typeName.LastIndexOf(".");
      // Rejects names with no dot or a leading dot, which leave no assembly part.
      if (i < 1) return null;
      // Rejects a trailing dot, which leaves no type part.
      if (typeName.Length - i < 2) return null;

      var assemblyName = typeName.Substring(0, i);
      var assy = GetFensaFenAssembly(assemblyName, throwOnError);
      if (assy == null) return null;
      return assy.GetType(typeName, throwOnError);
    }

  }
}
