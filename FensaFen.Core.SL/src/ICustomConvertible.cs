using System;

namespace FensaFen.Core {

  /// <summary>
  /// Interface to support custom conversion.
  /// </summary>
  public interface ICustomConvertible {
    /// <summary>
    /// The result is returned as object, so callers cast it to t.
    /// </summary>
    object ConvertTo(Type t);
  }
}
