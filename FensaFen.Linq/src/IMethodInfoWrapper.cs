using System.Linq;
using System.Reflection;

namespace FensaFen.Linq {
  /// <summary>
  /// Defines a common interface for wrapping <see cref="MethodInfo"/> from different object services.
  /// </summary>
  public interface IMethodInfoWrapper {

    /// <summary>The underlying method info.</summary>
    MethodInfo MethodInfo { get; set; }

  }
}
