using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Windows;

namespace FensaFen.Core {
  /// <summary>
  /// Helper functions for the Silverlight Xap; loads assemblies from a Xap and checks for the client 
  /// configuration files.
  /// </summary>
  public static class XapFns {
    internal const string ClientConfigName = "ServiceReferences.ClientConfig";
    /// <summary>
    /// Null means not yet probed. The result is then kept for the rest of the run.
    /// </summary>
    private static bool? __configFound;

    /// <summary>
    /// Returns the assemblies of the given Xap, or of the current Xap if none is given.
    /// </summary>
    public static IEnumerable<Assembly> LoadXapAssemblies(Xap xap = null) {
      // A null xap means Current.
      if (xap == null) {
        xap = Current;
      }
      return xap.Assemblies;
    }

    /// <summary>
    /// Loads the named assembly from the given Xap, or from the current Xap if none is given.
    /// </summary>
    public static Assembly LoadAssemblyFromXap(string name, Xap xap = null) {
      if (xap == null) {
        xap = Current;
      }
      return xap.LoadAssembly(name);
    }

    /// <summary>
    /// Returns the contents of the app.config file as a string.
    /// </summary>
    /// <returns></returns>
    [DebuggerNonUserCode]
    internal static string GetConfigFileAsString() {
      // Returns null when app.config is missing or unreadable; callers must handle null.
      string xml = null;
      try {
        // MoveToContent skips the declaration and whitespace, so ReadOuterXml returns the root
        // element with its contents.
        using (var reader = XmlReader.Create("app.config")) {
          reader.MoveToContent();
          xml = reader.ReadOuterXml();
        }
      } catch {
        // do nothing here - xml will end up being null.
      }
      return xml;
    }

    [DebuggerNonUserCode]
    public static bool IsClientConfigPresent {
      get {
        if (!__configFound.HasValue) {
          try {
            // Only opening the file matters; its content is never read. Any failure counts as
            // absent and is not retried.
            using (XmlReader.Create(ClientConfigName)) {
              __configFound = true;
            }
          } catch (Exception) {
            __configFound = false;
          }
        }
        return __configFound.Value;
      }
    }

    /// <summary>
    /// A public mutable field. Replacing it changes the default Xap for every method here.
    /// </summary>
    public static Xap Current = new CurrentXap();

  }
}
