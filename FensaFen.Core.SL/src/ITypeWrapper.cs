using System;

namespace FensaFen.Core {

  /// <summary>
  /// Interface for a serializable wrapper around a <see cref="System.Type"/>.
  /// </summary>
  public interface ITypeWrapper {
    /// <summary>
    /// Gets and sets the wrapped type.
    /// </summary>
    Type Type { get; set; }
  }

}
