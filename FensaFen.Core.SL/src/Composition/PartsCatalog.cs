#define TRACE

#region #using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;

#endregion

#pragma warning disable 1591

namespace FensaFen.Core.Composition {

  [System.Diagnostics.DebuggerNonUserCodeAttribute()]
  internal class PartsCatalog : AggregateCatalog {
    public PartsCatalog()
      : base() {
      // ProbeAssemblies starts as an empty collection so the later Concat calls always have
      // something to extend, and readers never see null.
      ProbeAssemblies = new List<Assembly>().AsReadOnly();
      
      // At design time there is no downloaded xap, so the probe list comes from the configured
      // assembly names instead.
      if (FensaFenConfig.DesignTimeExecution) { 
        LoadDesignTimeCatalog();
      } else {
        LoadCatalog(XapFns.Current);
      }
    }
    
    public event EventHandler Recomposed;

    public ReadOnlyCollection<Assembly> ProbeAssemblies { get; private set; }

    /// <summary>
    /// Adds the parts of the given catalog for MEF processing.  Aggregate catalogs are added member by member,
    /// deployment catalogs are loaded as xaps and assembly catalogs are added directly.
    /// </summary>
    /// <param name="catalog">catalog to load</param>
    public void AddCatalog(ComposablePartCatalog catalog) {
      // An aggregate is never added itself. Its members are fed back through AddCatalog one by
      // one, so nested aggregates are flattened recursively.
      if (catalog is AggregateCatalog) {
        AggregateCatalog aggregateCatalog = catalog as AggregateCatalog;
        
        aggregateCatalog.Catalogs.ForEach(AddCatalog);

        return;
      }
      
      // A deployment catalog is not added directly. Only its Uri is used, to load a DynamicXap
      // whose parts arrive later through AddXap.
      if (catalog is DeploymentCatalog) {
        DeploymentCatalog dCatalog = catalog as DeploymentCatalog;
        DynamicXap xap = new DynamicXap(dCatalog.Uri);
        AddXap(xap);
      }

      if (catalog is AssemblyCatalog) {
        AssemblyCatalog aCatalog = catalog as AssemblyCatalog;
        LoadAssemblyCatalog(aCatalog);
      }

    }

    /// <summary>
    /// Adds an additional probe xap for MEF processing.  When this occurs, FensaFen will add any 
    /// parts defined in that xap, and will raise the Recomposed event following.
    /// </summary>
    public void AddXap(DynamicXap xap) {
      // Parts are added only when the xap raises Loaded, so Recomposed fires then and not when
      // AddXap returns. Each call attaches another handler to that xap.
      xap.Loaded += (o, e) => {
        LoadCatalog(xap);
        OnRecomposed();
      };
    }

    /// <summary>
    /// Add an assembly directly to the parts catalog.  This method is normally used internally by FensaFen for the primary
    /// application assembly.  You should not normally need to use this method.
    /// </summary>
    public void AddAssembly(Assembly assembly) {
      var assemblyCatalog = new AssemblyCatalog(assembly);

      LoadAssemblyCatalog(assemblyCatalog);

      OnRecomposed();
    }

    private void LoadCatalog(Xap xap) {
      var assemblyList = new List<Assembly>();

      // Each assembly is loaded inside its own try, so a failure is traced and skipped without
      // stopping the rest of the xap.
      foreach ( var assemblyName in GetProbeAssemblies(xap) ) {
        try {
          
          var assembly = xap.LoadAssembly(assemblyName.Name);
          if (assembly == null) continue;

          var catalog = new AssemblyCatalog(assembly);

          var loadLimit = catalog.Parts.Count();
          
          // An assembly is recorded as a probe assembly even when it exports no parts. Only its
          // catalog is dropped.
          assemblyList.Add(assembly);
          if ( loadLimit > 0 ) {
            
            Catalogs.Add(catalog);
            TraceFns.WriteLine(string.Format("Assembly '{0}' added to PartsCatalog", assemblyName.FullName));
          } else {
            catalog.Dispose();
          }
        } catch ( Exception ex ) {
          TraceFns.WriteLine(string.Format("Error loading assembly '{0}' for PartsCatalog: {1}", assemblyName.FullName, ex.Message));
        }

      }
      // The collection is replaced rather than mutated. Distinct keeps an assembly from being
      // listed twice when it is loaded again through another xap or AddAssembly.
      ProbeAssemblies = ProbeAssemblies.Concat(assemblyList).Distinct().ToList().AsReadOnly();
    }

    private void LoadDesignTimeCatalog() {
      var assemblyList = new List<Assembly>();
      foreach ( var assemblyName in FensaFenConfig.Instance.ProbeAssemblyNames) {
        var assembly = ReflectionFns.GetAssembly(assemblyName);
        if (assembly != null) {
          var catalog = new AssemblyCatalog(assembly);

          var loadLimit = catalog.Parts.Count();

          assemblyList.Add(assembly);
          
          if (loadLimit > 0) {
            Catalogs.Add(catalog);
            TraceFns.WriteLine(string.Format("Assembly '{0}' added to PartsCatalog", assembly.FullName));
          } else {
            catalog.Dispose();
          }
        }
      }
      // The design-time load replaces the list outright, since it runs only once, from the
      // constructor.
      ProbeAssemblies = assemblyList.AsReadOnly();
    }

    private void LoadAssemblyCatalog(AssemblyCatalog assemblyCatalog) {

      var assembly = assemblyCatalog.Assembly;

      // Unlike LoadCatalog, a catalog with no parts is neither added nor disposed here, but its
      // assembly is still recorded.
      if ( assemblyCatalog.Parts.Count() > 0 ) {
        Catalogs.Add(assemblyCatalog);
        TraceFns.WriteLine(string.Format("Assembly '{0}' added to PartsCatalog", assembly.FullName));
      }

      ProbeAssemblies = ProbeAssemblies.Concat(new[] { assembly }).Distinct().ToList().AsReadOnly();
    }

    /// <summary>
    /// Traverse all primary xap parts assemblies.  Those matching a search pattern or listed as a probe assembly
    /// are returned, unless they are excluded framework assemblies.
    /// </summary>
    private IEnumerable<AssemblyName> GetProbeAssemblies(Xap primaryXap) {
     
      var list = new List<AssemblyName> { };

      foreach (var part in primaryXap.Parts) {
        // A part qualifies if its Source matches any search pattern as a regex, or equals a
        // configured probe name exactly. Exclusions are checked only after this.
        if ( SearchPatterns.Any(p => Regex.IsMatch(part.Source, p)) || FensaFenConfig.Instance.ProbeAssemblyNames.Contains(part.Source) ) {
          AssemblyName assemblyName;

          // Source may not parse as an assembly name. That part is traced and skipped instead of
          // failing the whole probe.
          try {
            assemblyName = new AssemblyName(part.Source);
          } catch ( Exception ex ) {
            TraceFns.WriteLine(string.Format("Error loading assembly '{0}' for PartsCatalog: {1}", part.Source, ex.Message));
            continue;
          }

          if ( IsExcludedAssemblyName(assemblyName) ) continue;
          
          list.Add(assemblyName);
        }
      }

      return list;
    }

    private void OnRecomposed() {
      // The handler is copied locally so an unsubscribe between the null check and the call cannot
      // leave a null delegate.
      var handler = Recomposed;
      if ( handler != null ) handler(this, EventArgs.Empty);
    }

    /// <summary>
    /// Prefix tests are case-insensitive on the full name, so any name starting with "System", such
    /// as "SystemTools", is also excluded. The "_FensaFen" test is a case-sensitive match anywhere
    /// in the name.
    /// </summary>
    private static bool IsExcludedAssemblyName(AssemblyName assemblyName) {
      if ( assemblyName.FullName.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase) ) return true;
      if ( assemblyName.FullName.StartsWith("System",   StringComparison.OrdinalIgnoreCase) ) return true;
      if ( assemblyName.FullName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ) return true;
      if ( assemblyName.FullName.StartsWith("FensaFen.", StringComparison.OrdinalIgnoreCase) ) return true;
      if ( assemblyName.FullName.StartsWith("EnvDTE", StringComparison.OrdinalIgnoreCase) ) return true;
      if ( assemblyName.FullName.StartsWith("EntityFramework", StringComparison.OrdinalIgnoreCase) ) return true;
      if ( assemblyName.FullName.StartsWith("WindowsBase", StringComparison.OrdinalIgnoreCase) ) return true;
      if ( assemblyName.FullName.StartsWith("Anonymously Hosted", StringComparison.OrdinalIgnoreCase) ) return true;
      if ( assemblyName.FullName.Contains("_FensaFen") ) return true;
      if ( assemblyName.FullName.StartsWith("vshost32", StringComparison.OrdinalIgnoreCase) ) return true;
      
      return false;
    }
    
    private List<string> SearchPatterns { get { return CompositionHost.SearchPatterns; } }

  }

  internal class DefaultsCatalog : AggregateCatalog {

    public DefaultsCatalog() : base() {
      LoadCatalog();
    }

    private void LoadCatalog() {

      // At design time no defaults are loaded, so this catalog stays empty.
      if (FensaFenConfig.DesignTimeExecution) return;

      string[] assemblyNames = { "FensaFen.EntityModel.SL", "FensaFen.Core.SL", "FensaFen.Linq.SL", "FensaFen.Validation.SL" };
      
      foreach (var assemblyName in assemblyNames ) {
        
        var assembly = XapFns.LoadAssemblyFromXap(assemblyName, null);
        if ( assembly != null ) {
          var catalog = new AssemblyCatalog(assembly);

          if ( catalog.Parts.Count() > 0 ) {
            Catalogs.Add(catalog);
          } else {
            catalog.Dispose();
          }
        }
      }

    }

    /// <summary>
    /// Only exports whose metadata contains an "IsDefault" key pass through. The key's value is not
    /// examined.
    /// </summary>
    public override IEnumerable<Tuple<ComposablePartDefinition, ExportDefinition>> GetExports(ImportDefinition definition) {
      var exports = base.GetExports(definition);

      // Filter so that we don't export multiple types for imports that expect only one.
      return exports.Where(e => e.Item2.Metadata.ContainsKey("IsDefault"));
    }
  }
}
