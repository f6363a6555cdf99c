using System;

namespace FensaFen.Verification {
  /// <summary>
  /// Attribute for StringLengthVerifiers.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, Inherited = false)]
  public class StringLengthVerifierAttribute : Int32RangeVerifierAttribute {
    #region Property and Method Overrides

    /// <summary>
    /// Constructs a <see cref="StringLengthVerifier"/> instance.
    /// </summary>
    /// <param name="pType">Type used for evaluating the verifier.</param>
    /// <param name="pPropertyName">Name of the property being verified.</param>
    /// <returns>StringLengthVerifier based on the configration attributes.</returns>
    protected override Verifier BuildVerifierCore(Type pType, string pPropertyName) {
      // int matches the Int32 range that StringLengthVerifier is built on.
      return this.BuildVerifierCore<StringLengthVerifier, int>(pType, pPropertyName);
    }

    #endregion Property and Method Overrides
  }
}
