using System;

namespace FensaFen.Verification {
  /// <summary>
  /// This attribute is used to create and configure RequiredValueVerifiers.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, Inherited = false)]
  public class RequiredValueVerifierAttribute : PropertyValueVerifierAttribute{

    #region Property and Method Overrides

    /// <summary>
    /// Constructs a new instance of a RequiredValueVerifier using the parameters specified in the attribute.
    /// </summary>
    /// <param name="pType">Type used for evaluating the verifier.</param>
    /// <param name="pPropertyName">Name of the property being verified.</param>
    /// <returns>Verifier based on the attribute's configuration.</returns>
    protected override Verifier BuildVerifierCore(Type pType, string pPropertyName) {
      // Unlike the regex attribute, this one passes its display name through.
      return(new RequiredValueVerifier(pType, pPropertyName, this.DisplayName));
    }

    #endregion Property and Method Overrides
  }
}
