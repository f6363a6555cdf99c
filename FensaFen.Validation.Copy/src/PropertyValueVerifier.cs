namespace FensaFen.Validation
{
  using System;
  using System.Reflection;
  using FensaFen.Core;

  /// <summary>
  /// Base Class for all Property Verifiers
  /// </summary>
  public abstract class PropertyValueVerifier : Verifier {

    /// <summary>
    /// Constructor.
    /// </summary>
    protected PropertyValueVerifier(PropertyValueVerifierArgs args) : base(args) {
      // Note: called after base constructor runs; but before 
      // the derived class constructor runs
      // "Native" trigger
      this.AddTrigger(new TriggerItem(this.ApplicableType, this.PropertyName));
      Initialize();
    }
    /// <summary>
    /// Name of this property associated the verifier.
    /// </summary>
    public string PropertyName => this.TypedVerifierArgs.PropertyName;

    private void Initialize() {
      // The lookup is by name only, so a missing or ambiguous property fails here, when the
      // verifier is constructed.
      _propertyInfo = this.ApplicableType.GetProperty(this.PropertyName);
      if (_propertyInfo == null)
        throw new VerifierException("Unable to locate property: " + this.PropertyName +
          " on type: " + this.ApplicableType);
      _propertyGetFn = _propertyInfo.BuildPropertyGetMemoized();
    }

    /// <summary>
    /// Whether a value is required for the property.
    /// </summary>
    public bool IsRequired => this.TypedVerifierArgs.IsRequired;

    /// <summary>
    /// DisplayName for this property.
    /// </summary>
    public string DisplayName {
      get {
        // The name is cached only while the verifier is attached to an engine. Detached, it is
        // recomputed on each read. The order of sources is: explicit args, then the engine
        // translator, then member metadata, then an empty string.
        if (_displayName == null || this.VerifierEngine == null) {
          if (!String.IsNullOrEmpty(this.TypedVerifierArgs.DisplayName)) {
            _displayName = this.TypedVerifierArgs.DisplayName;
          }
          else {
            if (this.VerifierEngine != null && this.VerifierEngine.PropertyNameToDisplayNameTranslator != null) {
              _displayName = this.VerifierEngine.PropertyNameToDisplayNameTranslator(this.ApplicableType, this.PropertyName);
            }
            if (string.IsNullOrEmpty(_displayName)) {
              _displayName = MemberMetadataMap.Instance.GetMemberMetadata(_propertyInfo).DisplayName;
            }
          }

          _displayName = _displayName ?? string.Empty;
        }
        return _displayName;
      }
    }

    /// <summary>
    /// Whether this verifier should treat an empty string
    /// as a null value.
    /// </summary>
    public bool ShouldTreatEmptyStringAsNull =>
      this.TypedVerifierArgs.ShouldTreatEmptyStringAsNull ??
      this.VerifierOptions.ShouldTreatEmptyStringAsNull;

    /// <summary>
    /// Get the value of the property to be associated with this verifier.
    /// </summary>
    /// <param name="instance">Instrance object containing the property with which this verifier is associated.</param>
    public object GetPropertyValue(object instance) {
      return _propertyGetFn(instance);
    }
    /// <summary>
    /// The instance being verified.
    /// </summary>
    public override VerifierResult Verify(object itemToVerify,
                                          TriggerContext triggerContext,
                                          VerifierContext verifierContext) {
      object valueToVerify;
      // A before-set trigger verifies the proposed value, because the property still holds the old
      // one.
      if (triggerContext != null && triggerContext.Timing == TriggerTiming.BeforeSet) {
        valueToVerify = triggerContext.ProposedValue;
      }
      else {
        valueToVerify = this.GetPropertyValue(itemToVerify);
      }

      if (this.IsPropertyValueNull(valueToVerify)) {
        var result = this.HandleNullPropertyValue(triggerContext, verifierContext);
        // A null from HandleNullPropertyValue means the null or empty value still goes on to
        // VerifyValue.
        if (result != null) return result;
      }
      return this.VerifyValue(itemToVerify, valueToVerify, triggerContext, verifierContext);

    }
    /// <summary>
    /// Whether the value of the property is null.
    /// </summary>
    /// <param name="aValue">Property value</param>
    protected bool IsPropertyValueNull(object aValue) {
      if (aValue == null) return true;
      // An empty string counts as null only when the args, or failing that the options, ask for
      // it.
      if (aValue is string && ((string)aValue).Length == 0 && this.ShouldTreatEmptyStringAsNull) return true;
      return false;
    }
    /// <summary>
    /// Custom processing around a null property value.
    /// </summary>
    protected virtual VerifierResult HandleNullPropertyValue(TriggerContext triggerContext,
                                                             VerifierContext verifierContext) {
      // A missing value is an error only for required properties. Otherwise the result is
      // OkOptional.
      var resultCode = this.IsRequired ? VerifierResultCode.ErrorRequired : VerifierResultCode.OkOptional;
      string errorMessage;
      var eInfo = this.ErrorMessageInfo;
      // The built-in required and not-required texts are used only when the message is still the
      // default. A custom message is resolved as written.
      if (eInfo.IsDefaultErrorMessage) {
        if (resultCode == VerifierResultCode.ErrorRequired) {
          errorMessage = string.Format(VerifierErrorMessageManager.VerifierRequired, this.DisplayName);
        }
        else {
          errorMessage = string.Format(VerifierErrorMessageManager.VerifierNotRequired, this.DisplayName);
        }
      } else {
        errorMessage = eInfo.ToString();
      }

      return new VerifierResult(resultCode, errorMessage);
    }

    /// <summary>
    /// The instance being verified.
    /// </summary>
    protected abstract VerifierResult VerifyValue(object itemToVerify,
                                                  object valueToVerify,
                                                  TriggerContext triggerContext,
                                                  VerifierContext verifierContext);

    /// <summary>
    /// Returns the typed <see cref="PropertyValueVerifierArgs" />.
    /// </summary>
    public PropertyValueVerifierArgs TypedVerifierArgs => (PropertyValueVerifierArgs)this.VerifierArgs;

    string _displayName;
    PropertyInfo _propertyInfo;
    Func<object, object> _propertyGetFn;
  }
}
