using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Reflection;
using FensaFen.Portable.Interfaces;

namespace FensaFen.Core.Composition {
  /// <summary>
  /// Provides a MEF container storing all available parts from the <i>prober</i>.
  /// </summary>
  /// <seealso cref="PartsCatalog"/>
  internal class PartsCompositionContainer : IPartsCompositionContainer, IRecomposableContainer {
    private CompositionContainer _container;
    private PartsCatalog _partsCatalog;

    /// <summary>
    /// Updates the MEF container exports.
    /// </summary>
    public event EventHandler<RecomposedEventArgs> Recomposed;

    /// <summary>
    /// Create a new MEF container.
    /// </summary>
    /// <remarks>This constructor is only to be called by the <see cref="FensaFen.Core.PlatformServices.ContainerLoader">ContainerLoader</see>.</remarks>
    /// <seealso cref="PartsCatalog"/>
    /// <seealso cref="FensaFen.Core.PlatformServices.ContainerLoader"/>
    public PartsCompositionContainer() {
      // The catalog is kept in a field as well as inside the container, because Add and
      // ProbedAssemblies work on the catalog directly.
      _partsCatalog = new PartsCatalog();
      // Passing true makes the container thread-safe for concurrent lookups.
      _container = new CompositionContainer(_partsCatalog, true);
      AttributedModelServices.ComposeParts(_container);
      // Subscribing after composition means only catalog changes made after construction are
      // forwarded as Recomposed.
      _partsCatalog.Recomposed += PartsCatalog_Recomposed;
    }
 
    #region IPartsManager

    /// <summary>
    /// Gets the assemblies that are probed through the default <see cref="PartsCatalog"/>.
    /// </summary>
    public IEnumerable<Assembly> ProbedAssemblies {
      // Reads through to the catalog on every access rather than keeping a separate list.
      get { return _partsCatalog.ProbeAssemblies; }
    }

    /// <summary>
    /// Gets the exported values for the provided <see cref="System.ComponentModel.Composition.Primitives.ImportDefinition"/>.
    /// </summary>
    /// <param name="importDef">A <c>ImportDefinition</c> containing the contract name of the MEF parts you'd like returned.</param>
    /// <returns>The exports matching the import definition.</returns>
    public IEnumerable<Export> GetExports(ImportDefinition importDef) {
      return _container.GetExports(importDef);
    }

    /// <summary>
    /// Gets the exported values for the provided contract name and type.
    /// </summary>
    /// <typeparam name="T">The runtime type to cast the exports to.</typeparam>
    /// <param name="contractName">The contract name of the parts to retrieve.</param>
    /// <returns>the exports matching the provided type</returns>
    public T GetExportedValue<T>(string contractName) {
      // Throws unless exactly one export matches contractName.
      return _container.GetExportedValue<T>(contractName);
    }

    /// <summary>
    /// Adds a catalog to the existing scope.
    /// </summary>
    /// <param name="catalog">The MEF catalog to append.</param>
    public void Add(ComposablePartCatalog catalog) {
      // New parts reach the container through the shared catalog; any Recomposed the catalog
      // raises for them is forwarded to this container's subscribers.
      _partsCatalog.AddCatalog(catalog);
    }
    #endregion

    /// <summary>
    /// Re-raises the catalog's event with this container as sender, so subscribers never see the
    /// inner catalog.
    /// </summary>
    private void PartsCatalog_Recomposed(object sender, RecomposedEventArgs e) {
      OnRecomposed(e);
    }

    private void OnRecomposed(RecomposedEventArgs e) {
      // Copying to a local before the null check stops a handler removed on another thread between
      // check and call from causing a NullReferenceException.
      var handler = Recomposed;
      if (handler != null)
        handler(this, e);
    }
  }
}
