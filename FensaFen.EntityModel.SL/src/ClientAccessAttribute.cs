using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// AttributeUsage marking an entity that is accessible from the remote data source.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ClientAccessAttribute : Attribute {
    /// <summary>
    /// ClientAccessAttribute constructor.
    /// </summary>
    /// <param name="mode">Client access mode.</param>
    public ClientAccessAttribute(ClientAccessMode mode) {
      // The mode is fixed at construction. The private setter keeps it read-only for code that
      // reads the attribute.
      this.ClientAccessMode = mode;
    }

    /// <summary>
    /// Client access mode.
    /// </summary>
    public ClientAccessMode ClientAccessMode { get; private set; }
  }
}
