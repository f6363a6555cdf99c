using System;

namespace FensaFen.Core {
  /// <summary>
  /// Interface to support cloning.
  /// </summary>
  public interface ICloneable {
    /// <summary>
    /// Returns object, so callers cast. How deep the copy goes is left to implementers.
    /// </summary>
    object Clone();
  }

}
