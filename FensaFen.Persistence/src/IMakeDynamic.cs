using System;

namespace FensaFen.Persistence {

  /// <summary>
  /// Declares a contract for class that supports runtime remoting.
  /// </summary>
  public interface IMakeDynamic {
    /// <summary>
    /// Makes the RuntimeType dynamically serializable.
    /// </summary>
    void MakeSerializable();

    /// <summary>
    /// Resets the RuntimeType type.
    /// </summary>
    /// <param name="pType">The type.</param>
    void Reset(Type pType);
  }
}
