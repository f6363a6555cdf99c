using System.Linq;
using System.Reflection;

namespace FensaFen.Linq {
  /// <summary>
  /// Defines a common interface for wrapping <see cref="MethodBase"/> (methods and constructors) from different object services.
  /// </summary>
  public interface IMethodBaseWrapper : IMemberInfoWrapper {
  }
}
