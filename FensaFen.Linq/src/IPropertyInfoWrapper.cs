using System.Linq;
using System.Reflection;

namespace FensaFen.Linq {
  /// <summary>
  /// Defines a common interface for wrapping <see cref="MemberInfo"/> from different object services.
  /// </summary>
  public interface IPropertyInfoWrapper {
    /// <summary>The underlying property info.</summary>
    PropertyInfo PropertyInfo { get; set; }
  }
}
