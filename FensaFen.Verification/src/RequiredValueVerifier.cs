using System;

namespace FensaFen.Verification {
  /// <summary>
  /// Represents a PropertyValueVerifier that ensures a value is provided.  Also referred to as a NonNullVerifier.
  /// </summary>
  public class RequiredValueVerifier : PropertyValueVerifier {
    #region Properties

    /// <summary>
    /// Text describing the validation rules of the verifier.
    /// </summary>
    public override string Description {
      get { return String.Format(VerifierErrorsResource.VerifierRequired, this.DisplayName); }
    }

    #endregion Properties

    #region Initialization

    /// <summary>
    /// Constructs an instance of a RequiredValueVerifier.
    /// </summary>
    /// <param name="pType">Type of data being verified.  The type must have an associated property with the specified property name.</param>
    /// <param name="pPropertyName">Name of the property to verify.</param>
    public RequiredValueVerifier(Type pType, String pPropertyName) : base(new PropertyValueVerifierArgs(pType, pPropertyName, true, null)) { }

    /// <summary>
    /// Constructs an instance of a RequiredValueVerifier.
    /// </summary>
    /// <param name="pType">Type of data being verified.  The type must have an associated property with the specified property name.</param>
    /// <param name="pPropertyName">Name of the property to verify.</param>
    /// <param name="pDisplayName">Openly presentable string used for the property.</param>
    public RequiredValueVerifier(Type pType, String pPropertyName, String pDisplayName) : base(new PropertyValueVerifierArgs(pType, pPropertyName, true, pDisplayName)) { }

    /// <summary>
    /// Constructs an instance of a RequiredValueVerifier.
    /// </summary>
    /// <param name="pDescriptor">Describes the type and property to verify.  The type must have an associated property with the specified property name.</param>
    public RequiredValueVerifier(System.ComponentModel.PropertyDescriptor pDescriptor) : base(new PropertyValueVerifierArgs(pDescriptor, true, null)) { }

    /// <summary>
    /// Constructs an instance of a RequiredValueVerifier.
    /// </summary>
    /// <param name="pDescriptor">Describes the type and property to verify.  The type must have an associated property with the specified property name.</param>
    /// <param name="pDisplayName">Openly presentable string used for the property.</param>
    public RequiredValueVerifier(System.ComponentModel.PropertyDescriptor pDescriptor, String pDisplayName) : base(new PropertyValueVerifierArgs(pDescriptor, true, pDisplayName)) { }

    /// <summary>
    /// Constructs a new instance of a RequiredValueVerifier using the parameters specified in the PropertyValueVerifierArg
    /// </summary>
    /// <param name="pArgs">Arguments used to configure a RequiredValueVerifier.</param>
    public RequiredValueVerifier(PropertyValueVerifierArgs pArgs) : base(new PropertyValueVerifierArgs(pArgs)) { }

    #endregion Initialization

    #region Evaluation

    /// <summary>
    /// Verifies the value being proposed for a property.
    /// </summary>
    /// <param name="pItemToVerify">Object containing the value to verify.</param>
    /// <param name="pValueToVerify">Value to verify.</param>
    /// <param name="pTriggerContext">Information about the context which caused the value verification.</param>
    /// <param name="pVerifierContext">Additional context information used for the verification operation.</param>
    /// <returns>Result of verifying the property value.</returns>
    protected override VerifierResult VerifyValue(object pItemToVerify, object pValueToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      // Only null fails, so an empty string or a default value such as 0 counts as provided.
      VerifierResult result = new VerifierResult(pValueToVerify != null ? VerifierResultCode.Ok : VerifierResultCode.Error);
      return result;
    }

    #endregion Evaluation
  }
}
