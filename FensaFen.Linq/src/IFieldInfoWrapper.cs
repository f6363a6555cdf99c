using System.Linq;
using System.Reflection;

namespace FensaFen.Linq {
  /// <summary>
  /// Defines a common interface for wrapping <see cref="MemberInfo"/> from different object services.
  /// </summary>
  public interface IFieldInfoWrapper {
    /// <summary>The underlying property info.</summary>
    FieldInfo FieldInfo { get; set; }
  }
}
