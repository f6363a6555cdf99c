/*
 * Builds a MEF catalog from a fixed list of FensaFen assemblies and returns only exports that
 * carry IsDefault metadata. At design time no assemblies are loaded, so every query comes back
 * empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;

namespace FensaFen.Core.Composition {
  internal class DefaultsCatalog : AggregateCatalog {
    public DefaultsCatalog() {
      if (AppEnv.Current.DesignTimeExecution) {
        LoadDesignTimeCatalog();
      } else {
        LoadCatalog();
      }
    }

    private void LoadDesignTimeCatalog() {
    }

    private void LoadCatalog() {
      var edmAssemblyName = InternalFns.GetEdmAssemblyName(InternalFns.IsUsingEF6);
      var names = new[] {"FensaFen.EntityModel", edmAssemblyName, "FensaFen.EntityModel.Web", "FensaFen.EntityModel.Server", "FensaFen.Core", "FensaFen.Validation"};
      foreach (var name in names) {
        var assembly = InternalFns.GetFensaFenAssembly(name,false);
        // Assemblies that cannot be found are skipped.
        if (assembly == null) continue;
        // this will skip assemblies without exports.
        var catalog = new AssemblyCatalog(assembly);
        // Empty assembly catalogs are disposed instead of added, so the aggregate holds only
        // assemblies that have parts.
        if (catalog.Parts.Count() > 0) {
          base.Catalogs.Add(catalog);
        } else {
          catalog.Dispose();
        }
      }     
    }

    public override IEnumerable<Tuple<ComposablePartDefinition, ExportDefinition>> GetExports(ImportDefinition definition) {
      var allExports = base.GetExports(definition);
      // Only the presence of the key is checked, not its value.
      return allExports.Where(e => e.Item2.Metadata.ContainsKey("IsDefault"));
    }

  
  }
}
