using System;


namespace FensaFen.Verification {
  
  /// <summary>
  /// Identifies a method that can provide custom verifiers.
  /// </summary>
  /// <remarks>
  /// This attribute is primarily used by the <see cref="KnownVerifiers.AddNamedDeclarations"/> method. This method looks for methods of type
  /// <see cref="NamedVerifierDeclaration"/> delegate identified by this attribute, and will add their results to the <see cref="KnownVerifiers"/> collection.
  /// </remarks>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public sealed class VerifierProviderAttribute : Attribute {

    /// <summary>
    /// Initializes a new instance of the <see cref="VerifierProviderAttribute"/> class.
    /// </summary>
    public VerifierProviderAttribute() {
    }

  }
}
