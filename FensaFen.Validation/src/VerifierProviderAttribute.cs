using System;

namespace FensaFen.Validation {

  /// <summary>
  /// Marks a method as being a VerifierProvider
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public sealed class VerifierProviderAttribute : Attribute {

    /// <summary>
    /// Creates an instance of the VerifierProviderAttribute
    /// </summary>
    public VerifierProviderAttribute() {
    }
  }
}
