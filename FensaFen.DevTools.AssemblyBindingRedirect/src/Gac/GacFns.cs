using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace FensaFen.DevTools.Gac {
  /// <summary>
  /// Reads the global assembly cache. Here that is Mono's: the gac folder of the runtime's library
  /// folder, then the lib/mono/gac folder under each MONO_GAC_PREFIX entry, each laid out as
  /// &lt;name&gt;/&lt;version&gt;_&lt;culture&gt;_&lt;publicKeyToken&gt;/&lt;name&gt;.dll.
  /// </summary>
  public static class GacFns {

    /// <summary>
    /// The names (with version, culture and public key token) of the GAC's assemblies whose simple
    /// name starts with the prefix (case-sensitive), one per installed version.
    /// </summary>
    public static List<AssemblyName> GetAssembliesStartingWith(string pPrefix) {
      var result = new List<AssemblyName>();
      foreach (var gac in GacFolders) {
        if (!Directory.Exists(gac)) continue;
        foreach (var nameFolder in Directory.GetDirectories(gac, pPrefix + "*")) {
          var name = Path.GetFileName(nameFolder);
          if (!name.StartsWith(pPrefix, StringComparison.Ordinal)) continue;
          foreach (var versionFolder in Directory.GetDirectories(nameFolder)) {
            var parts = Path.GetFileName(versionFolder).Split('_');
            if (parts.Length != 3) continue;
            if (!File.Exists(Path.Combine(versionFolder, name + ".dll")) && !File.Exists(Path.Combine(versionFolder, name + ".exe"))) continue;
            var assemblyName = new AssemblyName(name);
            assemblyName.Version = new Version(parts[0]);
            assemblyName.CultureInfo = parts[1].Length == 0 ? CultureInfo.InvariantCulture : new CultureInfo(parts[1]);
            assemblyName.SetPublicKeyToken(HexToBytes(parts[2]));
            result.Add(assemblyName);
          }
        }
      }
      return result;
    }

    private static IEnumerable<string> GacFolders {
      get {
        yield return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), Path.Combine("..", "gac")));
        var prefixes = Environment.GetEnvironmentVariable("MONO_GAC_PREFIX");
        if (String.IsNullOrEmpty(prefixes)) yield break;
        foreach (var prefix in prefixes.Split(Path.PathSeparator)) {
          if (prefix.Length > 0) yield return Path.Combine(prefix, Path.Combine("lib", Path.Combine("mono", "gac")));
        }
      }
    }

    private static byte[] HexToBytes(string pHex) {
      var bytes = new byte[pHex.Length / 2];
      for (int i = 0; i < bytes.Length; i++) {
        bytes[i] = Convert.ToByte(pHex.Substring(i * 2, 2), 16);
      }
      return bytes;
    }
  }
}
