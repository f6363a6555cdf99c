using System.ComponentModel.Composition;
using System.Linq;
using FensaFen.Core.PlatformServices;
namespace FensaFen.Core.Composition {
  /// <summary>
  /// An abstract base class for creating an <see cref="ICompositionContextResolver"/>.
  /// </summary>
  [PartNotDiscoverable]
  public abstract class BaseCompositionContextResolver : ICompositionContextResolver {

    /// <summary>
    /// Get the <see cref="CompositionContext">CompositionContext </see> registered under the given name.
    /// This method should only be called from a <see cref="CompositionContext">CompositionContext</see>.
    /// </summary>
    /// <param name="compositionContextName">
    /// Name of the <see cref="CompositionContext">CompositionContext </see> to return.
    /// </param>
    /// <returns>The current <see cref="CompositionContext">CompositionContext.</see></returns>
    public virtual CompositionContext GetCompositionContext(string compositionContextName) {
      // The base returns null for every name, so callers must handle a null result; a derived
      // resolver overrides this to map names to contexts.
      return null;
    }
  }
}
