/*
 * Resolves a CompositionContext by name; [InheritedExport] makes each implementing type a MEF
 * export of this interface.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

namespace FensaFen.Core.Composition {
  [InheritedExport]
  public interface ICompositionContextResolver {
    CompositionContext GetCompositionContext(string compositionContextName);
  }

}
