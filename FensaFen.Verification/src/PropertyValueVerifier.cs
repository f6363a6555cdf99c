using System;
using System.ComponentModel;

namespace FensaFen.Verification {

  /// <summary>
  /// Base class for verifiers that work by looking at a specific property value from each item.
  /// </summary>
  public abstract class PropertyValueVerifier : Verifier {
    #region Private fields
    /// <summary>
    /// Caches the DescriptionAttribute lookup; an empty string is kept, but a null result is looked
    /// up again on every call.
    /// </summary>
    private String mDescriptionAttributeValue;

    #endregion Private fields

    #region VerifierArgs properties

    /// <summary>
    /// Name of the property verified by this Verifier.
    /// </summary>
    public String PropertyName => TypedVerifierArgs.PropertyName;

    /// <summary>
    /// Determines whether null values are allowed for this Verifier's property
    /// </summary>
    public Boolean IsRequired => TypedVerifierArgs.IsRequired;

    /// <summary>
    /// Accessor object for the verifier's property
    /// </summary>
    public PropertyDescriptor PropertyDescriptor => TypedVerifierArgs.PropertyDescriptor;

    #endregion VerifierArgs properties

    #region Verifier properies

    /// <summary>
    /// Returns a user-readable display name to describe the property to which
    /// this PropertyValueVerifier is being applied.
    /// </summary>
    /// <remarks>
    /// It performs the following checks and returns the first valid value returned:
    /// 1) Value set in DisplayName parameter when this verifier was defined
    /// 2) Returns value determined by passing the ApplicableType and PropertyName to the VerifierEngine's
    ///    PropertyNameToDisplayNameTranslator if the value is valid.
    /// 3) Returns the value from a PropertyDescriptor DescriptionAttribute, on the property being validated.  Attribute
    ///    must appear on the underlying entity, not on generated partials.
    /// 4) Returns the PropertyValueVerifier's PropertyName by default
    /// </remarks>
    public String DisplayName {
      get {
        // An explicitly configured name wins, even an empty string.
        if (TypedVerifierArgs.DisplayName != null) {
          return TypedVerifierArgs.DisplayName;
        }
        // Starting empty makes the checks below fall through when no engine or translator is set.
        var displayName = String.Empty;

        if ((this.VerifierEngine != null) && (this.VerifierEngine.PropertyNameToDisplayNameTranslator != null)) {
          displayName = this.VerifierEngine.PropertyNameToDisplayNameTranslator(ApplicableType, PropertyName);
        }
        // A translator returning null or empty text passes on to the attribute and then to the
        // property name.
        if (!String.IsNullOrEmpty(displayName)) return displayName;
        displayName = GetDescriptionFromAttribute();
        if (!String.IsNullOrEmpty(displayName)) return displayName;
        return PropertyName;
      }
    }

    /// <summary>
    /// Strongly-type args property for this instance
    /// </summary>
    public PropertyValueVerifierArgs TypedVerifierArgs => (PropertyValueVerifierArgs) VerifierArgs;

    #endregion Verifier properies

    #region Constructors

    /// <summary>
    /// Constructs an instance
    /// </summary>
    /// <param name="pArgs">Config args for the verifier</param>
    protected PropertyValueVerifier(PropertyValueVerifierArgs pArgs) : base(pArgs) {
      // Registers the verifier to run whenever this type's property changes.
      AddTrigger(new TriggerItem(ApplicableType, PropertyName));
    }
    #endregion Constructors

    /// <summary>
    /// Gets the value of the property in the given instance
    /// </summary>
    /// <param name="pInstance">Instance whose value you want</param>
    /// <returns>Property value</returns>
    public object GetPropertyValue(object pInstance) {
      // Throws NullReferenceException if no descriptor was found for the property name.
      return PropertyDescriptor.GetValue(pInstance);
    }

    /// <summary>
    /// Performs the value verificationg against the configured PropertyValueVerifier
    /// </summary>
    /// <param name="pItemToVerify">Item whose properties should be verified</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierResult of whether or not the PropertyValue passes verification</returns>
    public override VerifierResult Verify(object pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {

      // Before a value is set, the proposed value is checked, because the property still holds the
      // old one.
      var propertyValue = (pTriggerContext != null) && (pTriggerContext.Timing == TriggerTiming.Preset)
                            ? pTriggerContext.ProposedValue
                            : GetPropertyValue(pItemToVerify);

      // Empty strings count as missing, the same as null.
      if ((propertyValue == null) || ((propertyValue is String) && (((String) propertyValue).Length == 0))) {
        var result = HandleNullPropertyValue(pTriggerContext, pVerifierContext);
        // A null result from an override lets the missing value go on to VerifyValue.
        if (result != null) return result;
      }

      return VerifyValue(pItemToVerify, propertyValue, pTriggerContext, pVerifierContext);
    }

    /// <summary>
    /// Custom method to decide what the verifier do when found null.
    /// </summary>
    protected virtual VerifierResult HandleNullPropertyValue(TriggerContext pTriggerContext, VerifierContext pVerifierContext)
    {
      // A missing value fails when required and otherwise passes without any further checks.
      var code = IsRequired ? VerifierResultCode.Fail : VerifierResultCode.Success;
      var message = (code == VerifierResultCode.Success) ? String.Format(VerifierErrorsResource.VerifierNotRequired, DisplayName)
                                                         : String.Format(VerifierErrorsResource.VerifierRequired, DisplayName);
      return new VerifierResult(code, message);
    }

    /// <summary>
    /// Specifies implementation to verify the value of the property on the item supplied in the
    /// context of the supplied trigger and verifier contexts.
    /// </summary>
    /// <param name="pItemToVerify">Object to verify</param>
    /// <param name="pValueToVerify">Property value to verify</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierResult of whether or not the PropertyValue passes verification</returns>
    protected abstract VerifierResult VerifyValue(object pItemToVerify, object pValueToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext);

    /// <summary>
    /// Returns the value from a PropertyDescriptor DescriptionAttribute, on the property being validated.  Attribute
    /// must appear on the underlying entity, not on generated partials.
    /// </summary>
    private String GetDescriptionFromAttribute() {
      // The lookup runs once when a value is found and is then reused.
      if (mDescriptionAttributeValue == null) {
        mDescriptionAttributeValue = Verifier.GetDescriptionAttributeValue(ApplicableType, PropertyName);
      }
      return mDescriptionAttributeValue;
    }
  }
}
