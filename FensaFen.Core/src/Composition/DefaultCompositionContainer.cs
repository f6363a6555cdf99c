using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using FensaFen.Portable.Interfaces;

namespace FensaFen.Core.Composition {
  /// <summary>
  /// Implements a MEF container storing all available parts from the <i>default</i> <see cref="DefaultsCatalog"/>.
  /// </summary>
  internal class DefaultCompositionContainer : IDefaultCompositionContainer {
    private CompositionContainer _container;

    /// <summary>
    /// Create a new MEF container.
    /// </summary>
    /// <remarks>This constructor is only to be called by the <see cref="FensaFen.Core.PlatformServices.ContainerLoader">ContainerLoader</see>.</remarks>
    /// <seealso cref="DefaultsCatalog"/>
    /// <seealso cref="FensaFen.Core.PlatformServices.ContainerLoader"/>
    public DefaultCompositionContainer() {
      // Each instance builds its own DefaultsCatalog, so two containers never share part
      // instances.
      var defCatalog = new DefaultsCatalog();
      // Passing true makes the container thread-safe, so GetExports and GetExportedValue may be
      // called from several threads.
      _container = new CompositionContainer(defCatalog, true);
      AttributedModelServices.ComposeParts(_container);
    }

    /// <summary>
    /// Gets the exported values for the provided <see cref="System.ComponentModel.Composition.Primitives.ImportDefinition"/>.
    /// </summary>
    /// <param name="importDef">A <c>ImportDefinition</c> containing the contract name of the MEF parts you'd like returned.</param>
    /// <returns>The exports matching the import definition.</returns>
    public IEnumerable<Export> GetExports(ImportDefinition importDef) {
      // Returns an empty sequence when nothing matches, unless the cardinality in importDef
      // demands a match, in which case MEF throws ImportCardinalityMismatchException.
      return _container.GetExports(importDef);
    }

    /// <summary>
    /// Gets the exported values for the provided contract name and type.
    /// </summary>
    /// <typeparam name="T">The runtime type to cast the exports to.</typeparam>
    /// <param name="contractName">The contract name of the parts to retrieve.</param>
    /// <returns>the exports matching the provided type</returns>
    public T GetExportedValue<T>(string contractName) {
      // MEF throws when zero or more than one export matches contractName, so use this only for
      // contracts with exactly one part.
      return _container.GetExportedValue<T>(contractName);
    }
  }
}
