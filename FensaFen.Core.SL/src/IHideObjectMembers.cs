using System;
using System.ComponentModel;

namespace FensaFen.Core {
  /// <summary>
  /// Interface to avoid showing 'object' members in IntelliSense.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public interface IHideObjectMembers {
    /// <summary>
    ///  Gets the <see cref="IHideObjectMembers"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    Type GetType();
    /// <summary>
    /// Every class already satisfies these through System.Object, so implementing the interface
    /// needs no code; it only hides these members from IntelliSense.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    int GetHashCode();
    [EditorBrowsable(EditorBrowsableState.Never)]
    string ToString();
    [EditorBrowsable(EditorBrowsableState.Never)]
    bool Equals(object obj);
  }
}
