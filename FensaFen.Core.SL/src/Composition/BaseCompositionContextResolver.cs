/*
 * Base resolver that resolves no name: GetCompositionContext returns null unless a subclass
 * overrides it.
 */
using System.ComponentModel.Composition;

namespace FensaFen.Core.Composition {

  [PartNotDiscoverable]
  public abstract class BaseCompositionContextResolver : ICompositionContextResolver {

    public virtual CompositionContext GetCompositionContext(string compositionContextName) {
      return null;
    }

  }
}
