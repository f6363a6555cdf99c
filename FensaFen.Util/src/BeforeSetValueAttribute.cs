using System;

namespace FensaFen.Util {

  /// <summary>
  /// Attribute denoting that a method is to be called before a property is set.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
  public sealed class BeforeSetValueAttribute : Attribute {
    /// <summary>
    /// Creates a new instance of <see cref="BeforeSetValueAttribute"/>.
    /// </summary>
    public BeforeSetValueAttribute() { }
  }
}
