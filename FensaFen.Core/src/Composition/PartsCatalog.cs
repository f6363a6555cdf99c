using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace FensaFen.Core.Composition {

  /// <summary>
  /// Catalog of the parts in the application's own assemblies: the files of the application folder
  /// (and its private bin path) that match <see cref="CompositionHost.SearchPatterns"/> or are named in
  /// the probeAssemblyNames of the configuration, less the framework and FensaFen assemblies.
  /// </summary>
  [System.Diagnostics.DebuggerNonUserCodeAttribute()]
  internal class PartsCatalog : AggregateCatalog {
    public PartsCatalog() {
      // Starts empty so that the Concat in LoadCatalog and LoadAssemblyCatalog always has a source
      // to append to.
      ProbeAssemblies = new List<Assembly>().AsReadOnly();
      // At design time only the configured probe names are resolved through ReflectionFns; the
      // application folders are not scanned.
      if (AppEnv.Current.DesignTimeExecution) {
        LoadDesignTimeCatalog();
      } else {
        LoadCatalog();
      }
    }

    public event EventHandler<RecomposedEventArgs> Recomposed;

    public ReadOnlyCollection<Assembly> ProbeAssemblies { get; private set; }

    /// <summary>
    /// Adds the parts of the given catalog; aggregate catalogs are added member by member.
    /// </summary>
    public void AddCatalog(ComposablePartCatalog catalog) {
      AddCatalogCore(catalog);
      // Raised once per call, after every nested member has been added, not once for each member.
      OnRecomposed();
    }

    private void AddCatalogCore(ComposablePartCatalog catalog) {
      var aggregateCatalog = catalog as AggregateCatalog;
      if (aggregateCatalog != null) {
        // Nested aggregates are flattened, so only leaf catalogs ever reach Catalogs.
        aggregateCatalog.Catalogs.ToList().ForEach(AddCatalogCore);
        return;
      }
      var assemblyCatalog = catalog as AssemblyCatalog;
      if (assemblyCatalog != null) {
        // Assembly catalogs go through LoadAssemblyCatalog so that their assembly is recorded in
        // ProbeAssemblies even when it has no parts.
        LoadAssemblyCatalog(assemblyCatalog);
      } else {
        Catalogs.Add(catalog);
      }
    }

    private void LoadCatalog() {
      var assemblyList = new List<Assembly>();
      foreach (var file in GetProbeFiles()) {
        try {
          var assemblyName = AssemblyName.GetAssemblyName(file);
          // The name is read from the file without loading it, so excluded framework and FensaFen
          // assemblies are never loaded by this scan.
          if (IsExcludedAssemblyName(assemblyName)) continue;
          var assembly = Assembly.Load(assemblyName);
          var catalog = new AssemblyCatalog(assembly);
          // Recorded whether or not it has parts; only a catalog with parts joins the aggregate,
          // and the others are disposed at once.
          assemblyList.Add(assembly);
          if (catalog.Parts.Any()) {
            Catalogs.Add(catalog);
            TraceFns.WriteLine(string.Format("Assembly '{0}' added to PartsCatalog", assembly.FullName));
          } else {
            catalog.Dispose();
          }
        } catch (Exception ex) {
          // A file that is not a managed assembly, or that fails to load, is traced and skipped,
          // and the scan continues with the next file.
          TraceFns.WriteLine(string.Format("Error loading assembly '{0}' for PartsCatalog: {1}", file, ex.Message));
        }
      }
      // Distinct drops an assembly reached twice, for example the same assembly found by name from
      // two folders.
      ProbeAssemblies = ProbeAssemblies.Concat(assemblyList).Distinct().ToList().AsReadOnly();
    }

    private void LoadDesignTimeCatalog() {
      var assemblyList = new List<Assembly>();
      foreach (var assemblyName in FensaFenConfig.Instance.ProbeAssemblyNames) {
        var assembly = ReflectionFns.GetAssembly(assemblyName);
        if (assembly == null) continue;
        assemblyList.Add(assembly);
        var catalog = new AssemblyCatalog(assembly);
        if (catalog.Parts.Any()) {
          Catalogs.Add(catalog);
        } else {
          catalog.Dispose();
        }
      }
      // Replaces the list rather than appending to it, since it only ever runs from the
      // constructor.
      ProbeAssemblies = assemblyList.AsReadOnly();
    }

    private void LoadAssemblyCatalog(AssemblyCatalog assemblyCatalog) {
      var assembly = assemblyCatalog.Assembly;
      if (assemblyCatalog.Parts.Any()) {
        Catalogs.Add(assemblyCatalog);
        TraceFns.WriteLine(string.Format("Assembly '{0}' added to PartsCatalog", assembly.FullName));
      }
      // The assembly is recorded even when the catalog adds no parts.
      ProbeAssemblies = ProbeAssemblies.Concat(new[] { assembly }).Distinct().ToList().AsReadOnly();
    }

    /// <summary>
    /// The .dll and .exe files of the application folder and its private bin path whose file name
    /// matches a search pattern or is listed as a probe assembly.
    /// </summary>
    private IEnumerable<string> GetProbeFiles() {
      var setup = AppDomain.CurrentDomain.SetupInformation;
      var dirs = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
      if (!string.IsNullOrEmpty(setup.PrivateBinPath)) {
        // PrivateBinPath is a ';'-separated list relative to BaseDirectory. An empty entry, such
        // as one left by a trailing ';', combines to BaseDirectory itself.
        dirs.AddRange(setup.PrivateBinPath.Split(';').Select(p => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p)));
      }
      var probeNames = FensaFenConfig.Instance.ProbeAssemblyNames;
      // Folders that do not exist are skipped. Distinct stops a folder listed twice from yielding
      // its files twice.
      foreach (var dir in dirs.Where(Directory.Exists).Distinct()) {
        var files = Directory.GetFiles(dir, "*.dll").Concat(Directory.GetFiles(dir, "*.exe"));
        foreach (var file in files) {
          var fileName = Path.GetFileName(file);
          var simpleName = Path.GetFileNameWithoutExtension(file);
          // Patterns are regular expressions, unanchored, tested against the file name with its
          // extension. Probe names match with or without the extension.
          if (SearchPatterns.Any(p => Regex.IsMatch(fileName, p)) || probeNames.Contains(simpleName) || probeNames.Contains(fileName)) {
            yield return file;
          }
        }
      }
    }

    private void OnRecomposed() {
      // Copied to a local so that an unsubscribe between the null check and the call cannot leave
      // a null delegate.
      var handler = Recomposed;
      if (handler != null) handler(this, new RecomposedEventArgs());
    }

    private static bool IsExcludedAssemblyName(AssemblyName assemblyName) {
      // Prefix tests on the full name ignore case, so "System" also excludes any name that merely
      // starts with those letters.
      if (assemblyName.FullName.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase)) return true;
      if (assemblyName.FullName.StartsWith("System", StringComparison.OrdinalIgnoreCase)) return true;
      if (assemblyName.FullName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) return true;
      if (assemblyName.FullName.StartsWith("FensaFen.", StringComparison.OrdinalIgnoreCase)) return true;
      if (assemblyName.FullName.StartsWith("EnvDTE", StringComparison.OrdinalIgnoreCase)) return true;
      if (assemblyName.FullName.StartsWith("EntityFramework", StringComparison.OrdinalIgnoreCase)) return true;
      if (assemblyName.FullName.StartsWith("WindowsBase", StringComparison.OrdinalIgnoreCase)) return true;
      if (assemblyName.FullName.StartsWith("Anonymously Hosted", StringComparison.OrdinalIgnoreCase)) return true;
      // This test is case-sensitive and matches anywhere in the full name.
      if (assemblyName.FullName.Contains("_FensaFen")) return true;
      if (assemblyName.FullName.StartsWith("vshost32", StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

    /// <summary>
    /// The list belongs to CompositionHost, so changes made there apply to the next scan.
    /// </summary>
    private List<string> SearchPatterns { get { return CompositionHost.SearchPatterns; } }
  }
}
