using System;
using System.ComponentModel;
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// A Verifier that operates on a known property value of an underlying type.
  /// The <see cref="ApplicableType" /> determines the type from which the value is obtained.
  /// </summary>
  /// <remarks>
  /// A PropertyValueVerifier needs to be able to resolve the value of the <see cref="PropertyName" />
  /// property if none is provided.  In cases where the proposed value is needed, it should
  /// be obtained from the <see cref="TriggerContext" />.
  /// </remarks>
  public abstract class PropertyValueVerifier : Verifier {

    /// <summary>
    /// Constructs a new PropertyValueVerifier and attaches to the given <see cref="PropertyValueVerifierArgs"/> instance.
    /// </summary>
    /// <param name="args">The PropertyValueVerifierArgs that the verifier will use as its primary configuration information resource.</param>
    protected PropertyValueVerifier(PropertyValueVerifierArgs args) : base(args) {
      // Each property verifier fires on changes to its own property; ApplicableType and
      // PropertyName come from the args, which the base constructor has already attached.
      AddTrigger(new TriggerItem(ApplicableType, PropertyName));
      Initialize();
    }

    /// <summary>
    /// The name of the target property.
    /// </summary>
    public string PropertyName {
      get { return TypedVerifierArgs.PropertyName; }
    }

    private void Initialize() {
      // Resolves the property once when the verifier is built, so a misspelled property name fails
      // at construction and not during validation.
      _propertyInfo = ApplicableType.GetProperty(PropertyName);
      if (_propertyInfo == null) throw new VerifierException("Unable to locate property: " + PropertyName + " on type: " + ApplicableType);
      // The memoized getter is built once and reused for every GetPropertyValue call.
      _propertyGetFn = MemberInfoFns.BuildPropertyGetMemoized(_propertyInfo);
    }

    /// <summary>
    /// Specifies whether the underlying property in question in required or not.
    /// </summary>
    public bool IsRequired {
      get { return TypedVerifierArgs.IsRequired; }
    }

    /// <summary>
    /// Returns the display name of the property being verified.
    /// </summary>
    public string DisplayName {
      get {
        // The cached name is reused only once an engine is attached. Before that it is recomputed
        // on every call, because the engine's translator cannot be consulted yet.
        if (_displayName == null || VerifierEngine == null) {
          if (!string.IsNullOrEmpty(TypedVerifierArgs.DisplayName)) {
            _displayName = TypedVerifierArgs.DisplayName;
          } else {
            // Priority is the explicit args display name, then the engine translator, then the
            // member metadata display name.
            if (VerifierEngine != null && VerifierEngine.PropertyNameToDisplayNameTranslator != null) _displayName = VerifierEngine.PropertyNameToDisplayNameTranslator(ApplicableType, PropertyName);
            if (string.IsNullOrEmpty(_displayName)) {
              _displayName = MemberMetadataMap.Instance.GetMemberMetadata(_propertyInfo).DisplayName;
            }
          }
          // The result is never null, so string.Format callers can use it directly.
          _displayName = _displayName ?? string.Empty;
        }
        return _displayName;
      }
    }

    /// <summary>
    /// Specifies whether null or empty strings should be treated as the same.  This value is only applicable
    /// for propertyValueVerifiers that operate on string properties.
    /// </summary>
    public bool ShouldTreatEmptyStringAsNull {
      get { return TypedVerifierArgs.ShouldTreatEmptyStringAsNull ?? VerifierOptions.ShouldTreatEmptyStringAsNull; }
    }

    /// <summary>
    /// Returns the value of the underlying property for the supplied instance. May return <c>null</c>.
    /// </summary>
    /// <remarks>
    /// This method is not called when the target property is the one being triggered on and an intermediate value during triggering is being validated -
    /// in that instance the proposed value is returned from the TriggerContext.
    /// </remarks>
    /// <param name="instance">The instance to retrieve the value from.</param>
    /// <returns>The data value from the target property.</returns>
    public object GetPropertyValue(object instance) {
      return _propertyGetFn(instance);
    }

    /// <summary>
    /// Verifies the current or proposed value of the target property.
    /// </summary>
    /// <param name="itemToVerify">The instance containing the property to verify.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>The result of the verification process.</returns>
    public override VerifierResult Verify(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      object value;
      // Before a set, the property still holds its old value, so the value to check comes from the
      // trigger context.
      if (triggerContext != null && triggerContext.Timing == TriggerTiming.BeforeSet) {
        value = triggerContext.ProposedValue;
      } else {
        value = GetPropertyValue(itemToVerify);
      }
      if (IsPropertyValueNull(value)) {
        var rslt = HandleNullPropertyValue(triggerContext, verifierContext);
        // A null result from the handler means "check the null value normally", and VerifyValue
        // then receives it.
        if (rslt != null) return rslt;
      }
      return VerifyValue(itemToVerify, value, triggerContext, verifierContext);
    }

    /// <summary>Validates to see if a value is null, or if a <see cref="String" /> has a length of zero.</summary>
    /// <param name="aValue">The value to test. This can be <see langword="null" />.</param>
    /// <returns>Returns <see langword="true" /> if the value is null or if a <see cref="String" /> has a length of zero, otherwise returns
    /// <see langword="false" />.</returns>
    protected bool IsPropertyValueNull(object aValue) {
      if (aValue == null) return true;
      // An empty string counts as null only when ShouldTreatEmptyStringAsNull is set; a null args
      // setting falls back to VerifierOptions.
      if (aValue is string && ((string)aValue).Length == 0 && ShouldTreatEmptyStringAsNull) return true;
      return false;
    }

    /// <summary> Returns a Verifier result appropriate to the value null or a zero length string, and the IsRequired setting.</summary>
    /// <returns>A Verifier result appropriate to the value null or a zero length string, and the IsRequired setting.</returns>
    protected virtual VerifierResult HandleNullPropertyValue(TriggerContext triggerContext, VerifierContext verifierContext) {
      // A missing value is an error only for required properties; otherwise it is an Ok result
      // that still carries a message.
      VerifierResultCode code = IsRequired ? VerifierResultCode.Error : VerifierResultCode.Ok;
      string errorMessage;
      // A custom message replaces both default texts, whether the result is an error or not.
      if (ErrorMessageInfo.IsDefaultErrorMessage) {
        if (code == VerifierResultCode.Error) {
          errorMessage = string.Format(VerifierErrorMessageManager.VerifierRequired, DisplayName);
        } else {
          errorMessage = string.Format(VerifierErrorMessageManager.VerifierNotRequired, DisplayName);
        }
      } else {
        errorMessage = ErrorMessageInfo.ToString();
      }
      return new VerifierResult(code, errorMessage);
    }

    /// <summary>
    /// When overridden this method performs the actual value verification process.
    /// </summary>
    /// <param name="itemToVerify">The instance containing the property to verify.</param>
    /// <param name="valueToVerify">The value of the item (currently or proposed) that is being verified.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>The result of the verification process.</returns>
    protected abstract VerifierResult VerifyValue(object itemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext);

    /// <summary>
    /// Returns the <see cref="PropertyValueVerifierArgs" /> for this PropertyValueVerifier.
    /// </summary>
    public PropertyValueVerifierArgs TypedVerifierArgs {
      get {
        return (PropertyValueVerifierArgs)VerifierArgs;
      }
    }

    private PropertyInfo _propertyInfo;
    private string _displayName;
    private Func<object, object> _propertyGetFn;
  }
}
