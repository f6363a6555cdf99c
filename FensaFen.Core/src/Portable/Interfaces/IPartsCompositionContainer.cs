using System.Collections.Generic;
using System.ComponentModel.Composition.Primitives;
using System.Reflection;

namespace FensaFen.Portable.Interfaces {
  /// <summary>
  /// MEF container over the parts found in the probed application assemblies.
  /// </summary>
  public interface IPartsCompositionContainer {
    IEnumerable<Assembly> ProbedAssemblies { get; }
    IEnumerable<Export> GetExports(ImportDefinition importDef);
    T GetExportedValue<T>(string contractName);
    void Add(ComposablePartCatalog catalog);
  }
}
