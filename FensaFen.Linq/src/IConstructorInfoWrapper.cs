using System.Linq;
using System.Reflection;

namespace FensaFen.Linq {
  /// <summary>
  /// Defines a common interface for wrapping <see cref="ConstructorInfo"/> from different object services.
  /// </summary>
  public interface IConstructorInfoWrapper {

    /// <summary>The underlying constructor info.</summary>
    ConstructorInfo ConstructorInfo { get; set; }

  }
}
