namespace FensaFen.Core.Configuration {
  /// <summary>
  /// Inteface that determines whether a named configuration element.
  /// </summary>
  /// <remarks>
  /// For example, <see cref="TraceSwitchConfigElement"/>, <see cref="TraceTargetConfigElement"/> or
  /// <see cref="EdmxConfigElement"/>.
  /// </remarks>
  public interface INamedElement {
    /// <summary>
    /// Writable, so implementers must allow the name to be assigned after construction.
    /// </summary>
    string Name { get; set; }
  }

}
