using System;

namespace FensaFen.Util {
  /// <summary>
  /// Specifies how to apply to the list of namespaces contained in a <see cref="System.Type"/> for activation
  /// purposes.
  /// </summary>
  public enum NamespaceFilterMode {
    /// <summary>Include all namespaces when determining whether a type qualifies for activation.</summary>
    Accept,
    /// <summary>Remove specified namespaces when determining whether a type qualifies for activation.</summary>
    Reject
  }
}
