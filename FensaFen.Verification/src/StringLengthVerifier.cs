using System;

namespace FensaFen.Verification {
  /// <summary>
  /// Verifier used for determining if the property is within specified length ranges.
  /// </summary>
  public class StringLengthVerifier : RangeVerifier<Int32> {

    #region Properties

    /// <summary>
    /// Description of the value validity test.
    /// </summary>
    public override string Description {
      // At least one bound must be set; with neither, MaxValue.Value throws
      // InvalidOperationException.
      get {
        if (!MinValue.HasValue) {
          return String.Format(VerifierErrorsResource.VerifierMaxStringLength, DisplayName, MaxValue.Value);
        }

        if (!MaxValue.HasValue) {
          return String.Format(VerifierErrorsResource.VerifierMinStringLength, DisplayName, MinValue.Value);
        }

        return String.Format(VerifierErrorsResource.VerifierBetweenStringLength, DisplayName, MinValue.Value, MaxValue.Value);
      }
    }

    #endregion

    #region Init

    /// <summary>
    /// Initializes a new instance of the <see cref="StringLengthVerifier"/> class.
    /// </summary>
    /// <param name="pType">Type used for evaluating the verifier.</param>
    /// <param name="pPropertyName">Name of the property to verify.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pMinLength">Minimum length of the string.</param>
    /// <param name="pMaxLength">Maximum length of the string.</param>
    public StringLengthVerifier(Type pType, String pPropertyName,
      bool pIsRequired,
      Nullable<Int32> pMinLength, Nullable<Int32> pMaxLength)
      : base(pType, pPropertyName, pIsRequired, pMinLength, true, pMaxLength, true) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="StringLengthVerifier"/> class.
    /// </summary>
    /// <param name="pPropertyDescriptor">Type used for evaluating the verifier.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pMinLength">Minimum length of the string.</param>
    /// <param name="pMaxLength">Maximum length of the string.</param>
    public StringLengthVerifier(
      System.ComponentModel.PropertyDescriptor pPropertyDescriptor, bool pIsRequired,
      Nullable<Int32> pMinLength, Nullable<Int32> pMaxLength) 
      : base(pPropertyDescriptor, pIsRequired, pMinLength, true, pMaxLength, true) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="StringLengthVerifier"/> class.
    /// </summary>
    /// <param name="pArgs">Args to use when configuring the verifier.</param>
    public StringLengthVerifier(RangeVerifierArgs<Int32> pArgs) : base(pArgs) { }

    #endregion Init

    #region Evaluation

    /// <summary>
    /// Verifies the value being proposed for a property.
    /// </summary>
    /// <param name="pItemToVerify">Object containing the value to verify.</param>
    /// <param name="pValueToVerify">Value to verify.</param>
    /// <param name="pTriggerContext">Information about the context which caused the value verification.</param>
    /// <param name="pVerifierContext">Additional context information used for the verification operation.</param>
    /// <returns>Result of verifying the property value.</returns>
    protected override VerifierResult VerifyValue(
      object pItemToVerify, object pValueToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
        // A null string counts as length 0, so it passes unless a minimum above 0 is set. The cast
        // throws if the value is not a string.
        Int32 length = ((string)pValueToVerify)?.Length ?? 0;

        bool isInRange = true;

        if (MinValue.HasValue) {
          // Both bounds are inclusive here, whatever the endpoint flags say. Example: with minimum
          // 2 and maximum 5, "ab" and "abcde" pass.
          isInRange = length >= MinValue.Value;
        }

        if (isInRange) {
          if (MaxValue.HasValue) {
            isInRange = length <= MaxValue.Value;
          }
        }

        if (isInRange) {
          return new VerifierResult(VerifierResultCode.Ok);
        } 

        return new VerifierResult(VerifierResultCode.Error);
    }

    #endregion Evaluation
  }
}
