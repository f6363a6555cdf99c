using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace FensaFen.Core {
  /// <summary>
  /// Interface for entities that are connected by an edge.
  /// </summary>
  public interface IEdge<T> {
    /// <summary>
    /// Get-only, so an edge cannot be re-pointed through this interface.
    /// </summary>
    T Child { get; }
    T Parent { get; }

  }

} // namespace FensaFen.Core
