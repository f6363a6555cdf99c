/*
 * Reports an error only when a property value is null, and on attaching to the verifier engine
 * supplies the required-value default message built from the display name. The convenience
 * constructor always passes true for isRequired.
 */
using System;
using System.ComponentModel;
using FensaFen.Core;

namespace FensaFen.Validation  {
  /// <summary>
  /// Required type of verifier.
  /// </summary>
  public class RequiredValueVerifier : PropertyValueVerifier {

    public RequiredValueVerifier(Type pType, string propertyName, string displayName=null,       
      bool? shouldTreatEmptyStringAsNull = default(bool?))
      : base(
        new PropertyValueVerifierArgs (pType, propertyName, true, displayName, shouldTreatEmptyStringAsNull)) {

    }

    /// <summary>
    /// Constructor that accepts various parameters.
    /// </summary>
    /// <param name="args"></param>
    public RequiredValueVerifier(PropertyValueVerifierArgs args) : base(args) { }

    protected override  VerifierResult VerifyValue(object pItemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext) { 
      VerifierResultCode resultCode;
      // Only null fails, so any non-null value passes, including an empty string as it reaches
      // this method.
      resultCode = (valueToVerify == null) ? VerifierResultCode.Error: VerifierResultCode.Ok;
      return new VerifierResult(resultCode);
    }

    protected override void OnVerifierEngineAttach() {
      ErrorMessageInfo.UpdateDefaults(VerifierErrorMessageManager.VerifierRequired, DisplayName);
    }


  }
}
