/*
 * Checks a file out of version control by reaching the Team Foundation client assemblies through
 * reflection and dynamic calls, without a compile-time reference to them. The first call to
 * Checkout runs LoadAssemblies, which picks an assembly version from the running DTE and fills two
 * statics: the current workstation object and the static factory method. Checkout then maps the
 * file to its workspace and pends an edit on it. Every failure path ends in false rather than an
 * exception.
 */
using System;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;
using FensaFen.VisualStudio.DTE;
using EnvDTE;
using EnvDTE80;

namespace FensaFen.VisualStudio.Build.Tasks {
  
  /// <summary>
  /// Help class that access various TFS types
  /// with the help of .NET Reflection
  /// </summary>
  internal class TfsTypes {
    /// <summary>
    /// The {0} placeholder takes a major version, so "10" gives Version=10.0.0.0.
    /// </summary>
    private const string VersionControlClient =
      "Microsoft.TeamFoundation.VersionControl.Client, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
    private const string Client =
      "Microsoft.TeamFoundation.Client, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
    
    /// <summary>
    /// Static state shared by all callers, filled once by LoadAssemblies.
    /// </summary>
    private static bool _loaded;
    private static object _workstation;
    private static MethodInfo _factoryMethod;

    /// <summary>
    /// Check out the specified file
    /// </summary>
    /// <param name="fileName">File to check out</param>
    /// <returns>True if success, false otherwise</returns>
    public static bool Checkout(string fileName) {
      LoadAssemblies();
      if (_workstation == null) {
        return false;
      }

      try {
        var workspaceInfo = ((dynamic)_workstation).GetLocalWorkspaceInfo(fileName);
        if (workspaceInfo == null) {
          return false;
        }

        var serverUri = workspaceInfo.ServerUri;
        // If the factory method was not found, Invoke on a null reference throws, and the catch
        // turns that into false.
        dynamic tpc = _factoryMethod.Invoke(null, new object[] { serverUri });
        var workspace = workspaceInfo.GetWorkspace(tpc);
        // The result is true only when PendEdit returns exactly 1.
        return workspace.PendEdit(fileName) == 1;
      } catch (Exception) {
        return false;
      }
    }
    
    private static void LoadAssemblies() {
      if (_loaded) {
        return;
      }
      // This is set before loading starts, so a failed lookup is never retried. Later calls reuse
      // whatever was found, or null.
      _loaded = true;
      var dte = DTEHelper.GetCurrentDTE();
      var dteVersion = "10";
      if (dte != null) {
        // "11.0" maps to "11". Any other version, such as "12.0", falls back to "10".
        dteVersion = dte.Version.StartsWith("11") ? "11" : "10";
      }
      
      GetWorkstation(dteVersion);
      GetTfsProjectCollectionFactory(dteVersion);

    }

    private static void GetWorkstation(string version) {
      var asemblyName = string.Format(VersionControlClient, version);
      var assembly = ReflectionFns.GetAssembly(asemblyName);
      if (assembly == null) {
        return;
      }
      var type = assembly.GetType(
        "Microsoft.TeamFoundation.VersionControl.Client.Workstation");
      if (type == null) {
        return;
      }
      var prop = type.FindPropertyOrField(
        "Current",
        BindingFlags.Public | BindingFlags.Static | BindingFlags.GetProperty) as PropertyInfo;
      if (prop == null) {
        return;
      }
      _workstation = prop.GetValue(null, null);
    }
    
    private static void GetTfsProjectCollectionFactory(string version) {
      var asemblyName = string.Format(Client, version);
      var assembly = ReflectionFns.GetAssembly(asemblyName);
      if (assembly == null) {
        return;
      }
      var type = assembly.GetType(
        "Microsoft.TeamFoundation.Client.TfsTeamProjectCollectionFactory");
      if (type == null) {
        return;
      }
      // This looks for the overload that takes a single Uri, which matches the ServerUri argument
      // passed in Checkout.
      _factoryMethod = TypeFns.FindMethod(type,
        "GetTeamProjectCollection",
        BindingFlags.Public | BindingFlags.Static,
        new[] { typeof(Uri) });
    }  
  }
}
