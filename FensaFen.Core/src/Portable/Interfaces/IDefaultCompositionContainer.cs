using System.Collections.Generic;
using System.ComponentModel.Composition.Primitives;

namespace FensaFen.Portable.Interfaces {
  /// <summary>
  /// MEF container over the default exports of the FensaFen assemblies.
  /// </summary>
  public interface IDefaultCompositionContainer {
    IEnumerable<Export> GetExports(ImportDefinition importDef);
    T GetExportedValue<T>(string contractName);
  }
}
