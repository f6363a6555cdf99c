using System;
using System.Reflection;
using Microsoft.Win32;

namespace FensaFen.Core {
  /// <summary>
  /// Internal FensaFen functions to simplify .Net code
  /// </summary>
  public static class InternalFns {

    /// <summary>
    /// The suffix added to the end of the core and query assemblies to avoid conflicts.
    /// </summary>
    public const string DynamicAssemblyNameSuffix = "_FensaFen";

    /// <summary>
    /// The extension for an FensaFen assembly
    /// </summary>
    public const string FensaFenAssemblyExtn = ", Version=6.0.8.1, Culture=neutral, PublicKeyToken=287b5094865421c0";

    private const string FensaFenProgramFilesFolderRegistryKey = @"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\FensaFen2010";

    private const string FensaFenProgramFilesFolderRegistryKey64 = @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\AssemblyFolders\FensaFen2010";

    /// <summary>
    /// Turns an assembly name into the likely name of an FensaFen assembly
    /// </summary>
    /// <remarks>
    /// To turn the FensaFen Core assembly <c>FensaFen.Core</c> into the name of its Silverlight version (<c>FensaFen.Core.SL</c>), one would write:
    /// <code language="c#">string coreSLAssemblyName = <c>GetFensaFenAssemblyName("FensaFen.Core")</c>;</code>
    /// Appending the version number and the public key
    /// </remarks>
    /// <param name="pAssemblyName">The name of the assembly for which the method seeks the FensaFen instance.</param>
    /// <returns>The assembly's FensaFen name.</returns>
    public static string GetFensaFenAssemblyName(string pAssemblyName) {
      // "FensaFen.Core" becomes "FensaFen.Core.SL" followed by FensaFenAssemblyExtn. A name already
      // ending in ".SL" is not suffixed twice.
      return pAssemblyName.Trim() + (pAssemblyName.EndsWith(".SL") ? string.Empty : ".SL") + FensaFenAssemblyExtn;
    }

    /// <summary>
    /// Retrieves the FensaFen equivalent assembly for the specified assembly, catching any exceptions thrown based on an argument.
    /// </summary>
    /// <remarks>
    /// To load the <c>FensaFen.Core.SL</c> assembly (Silverlight AnyCPU), use:
    /// <code language="c#">Assembly coreSLAssembly = InternalFns.GetFensaFenAssembly("FensaFen.Core", true);</code> 
    /// The caller of this method can specify whether an exception is to be thrown if the specified assembly cannot be found.
    /// </remarks>
    /// <param name="assemblyName">The name of the assembly for which the FensaFen version is sought.</param>
    /// <param name="throwOnError">A flag specifying whether any encountered exceptions should be passed on to the caller.</param>
    /// <returns>An assembly, if found. Returns <c>null</c> if no assembly is found by the method and the specified throw flag is set to <c>false</c>.</returns>
    [System.Diagnostics.DebuggerNonUserCode]
    public static Assembly GetFensaFenAssembly(string assemblyName, bool throwOnError) {
      // A null name returns null even when throwOnError is true.
      if (assemblyName == null) return null;
      var fensaFenName = GetFensaFenAssemblyName(assemblyName);
      Assembly assemblyRef = null;
      try {
        assemblyRef = Assembly.Load(fensaFenName);
      } catch {
        // Any load failure is swallowed unless throwOnError is set; a bare throw keeps the
        // original stack trace.
        if (throwOnError) throw;
      }
      return assemblyRef;
    }

    /// <summary>Retrives the targetted FensaFen type for the specified .NET type in the specified format, catching any exceptions thrown based on an argument.</summary>
    /// <param name="typeName">The name of the type/class for which FensaFen version is sought.</param>
    /// <param name="throwOnError">A flag specifying whether any encountered exceptions should be passed on to the caller. If <c>false</c>, the method returns <c>null</c> whenever an exception is encountered.</param>
    /// <returns>An FensaFen type. Returns <c>null</c> if the based on the arguments passed in and behaviours of the method, no equivalent FensaFen type can be deduced.</returns>
    public static Type GetFensaFenType(string typeName, bool throwOnError) {
      if (typeName == null) return null;
      // The namespace part before the last dot is the assembly name. "FensaFen.Core.Foo" loads the
      // ".SL" assembly for "FensaFen.Core" and then looks up the full type name there.
      var dotIndex = typeName.LastIndexOf(".");
      // No dot, a leading dot or a trailing dot returns null without throwing, whatever
      // throwOnError is.
      if (dotIndex < 1) return null;
      if (typeName.Length - dotIndex < 2) return null;
      var fensaFenAssemblyName = typeName.Substring(0, dotIndex);
      var fensaFenAssembly = GetFensaFenAssembly(fensaFenAssemblyName, throwOnError);
      if (fensaFenAssembly == null) return null;
      // With throwOnError set, a type not found in the loaded assembly throws instead of returning
      // null.
      var result = fensaFenAssembly.GetType(typeName, throwOnError);
      return result;
    }
  }
}
