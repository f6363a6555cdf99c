using System;

namespace FensaFen.Util {

  /// <summary>
  /// AfterSetValueAttribute - must be applied to a zero argument public method
  /// in order to specify that the method should be called after setting a value
  /// of a Entity property
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
  public sealed class AfterSetValueAttribute : Attribute {
  }
}
