using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System;

namespace FensaFen.Validation {

  /// <summary>
  /// A Verifier that uses data annotation attributes to do it's work.
  /// </summary>
  public class ValidationAttributeVerifier : PropertyValueVerifier {

    public ValidationAttributeVerifier(Type declaringType, MemberInfo info, ValidationAttribute validationAttr) : base(new PropertyValueVerifierArgs(declaringType, info.Name, false, null)) {

      DeclaringType = declaringType;
      // True when the attribute was found on a type other than the one that declares the member.
      DiscoveredViaMetadataType = (declaringType != info.DeclaringType);
      ValidationAttribute = validationAttr;
      // Tag marks verifiers that came from data-annotation attributes.
      VerifierArgs.Tag = typeof(ValidationAttribute);

    }

    /// <summary>
    /// The declring type
    /// </summary>
    public Type DeclaringType { get; private set; }

    /// <summary>
    /// The original validation attribute
    /// </summary>
    public ValidationAttribute ValidationAttribute { get; private set; }

    /// <summary>
    /// If this verifier is being applied to a complex type and 
    /// the property definition for it is coming off of a metadata type
    /// this value will be true;
    /// </summary>
    public bool DiscoveredViaMetadataType { get; set; }

    /// <summary> Returns a Verifier result appropriate to the value null or a zero length string, and the IsRequired setting.</summary>
    /// <returns>A Verifier result appropriate to the value null or a zero length string, and the IsRequired setting.</returns>
    protected override VerifierResult HandleNullPropertyValue(TriggerContext triggerContext, VerifierContext verifierContext) {
      // Nulls are passed on to the validation attribute itself, so a RequiredAttribute, for
      // example, sees the null.
      return null;
    }

    /// <summary>
    /// Returns whether or not this Verifier is applicable for the specified itemToVerify and context.
    /// </summary>
    /// <param name="itemToVerify">The target of the verification process.</param>
    /// <param name="triggerContext">The TriggerContext that contains the information on how this verifier was triggered.</param>
    /// <param name="verifierContext">The VerifierContext for this execution of the VerifierEngine.</param>
    /// <returns>A VerifierApplicability; either (Yes, No, or InsufficientInformation)</returns>
    public override VerifierApplicability IsApplicable(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {

      // With no custom context, the verifier applies.
      if (verifierContext.CustomContext == null) {
        return _applicable;
      }
      // In the property context, only verifiers found through a metadata type apply.
      if (verifierContext.CustomContext.Equals("ib:Property")) {
        if (DiscoveredViaMetadataType) {
          return _applicable; 
        } else {
          return _notApplicable;
        }
      }
      // The instance context skips these verifiers entirely.
      if (verifierContext.CustomContext.Equals("ib:Instance")) {
        return _notApplicable;
      }
      return _applicable;
    }


    /// <summary>
    /// This method is called when the <see cref="Verifier" /> is attached to a VerifierEngine. At this point the verifier's VerifierEngine has already been set.
    /// This method is never called more than once.
    /// </summary>
    protected override void OnVerifierEngineAttach() {
      // Supplies a default message built from the display name, which the engine translator can
      // now affect because the engine is attached.
      ErrorMessageInfo.UpdateDefaults(DisplayName + " validation");
    }

    /// <summary>
    /// Performs the actual value verification process for this verifier by running the underlying validation attribute.
    /// </summary>
    /// <param name="itemToVerify">The instance containing the property to verify.</param>
    /// <param name="valueToVerify">The value of the item (currently or proposed) that is being verified.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>The result of the verification process.</returns>
    protected override VerifierResult VerifyValue(object itemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      // The instance being verified is passed as the validation context's object (the type when
      // no instance is given), with no service provider.
      var vc = new ValidationContext(itemToVerify ?? DeclaringType, null, null) {
        MemberName = PropertyName,
        DisplayName = DisplayName
      };
      var vr = ValidationAttribute.GetValidationResult(valueToVerify, vc);
      // Success is compared by reference, which is how the annotations library reports a passed
      // check.
      var isValid = (vr == ValidationResult.Success);
      if (isValid) {
        return new VerifierResult(true);
      } else {
        return new VerifierResult(false, vr.ErrorMessage);
      }
    }

    /// <summary>
    /// Shared, read-only applicability answers avoid allocating one per call.
    /// </summary>
    private VerifierApplicability _applicable = new VerifierApplicability(VerifierApplicabilityCode.Yes, string.Empty);
    private VerifierApplicability _notApplicable = new VerifierApplicability(VerifierApplicabilityCode.No, string.Empty);

  }
}
