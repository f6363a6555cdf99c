namespace FensaFen.Validation {
  /// <summary>
  /// A Verifier that operates on a known property value of an underlying type.  Operates as a <see cref="PropertyValueVerifier" /> but returns verification
  /// results that are based on a typed instance. Because this class is type restricted it's <see cref="Verifier.IsApplicable" /> 
  /// values will only be consider for types that pass type check criteria.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public abstract class PropertyValueVerifier<T> : PropertyValueVerifier where T : class {

    /// <summary>
    /// Constructs a new PropertyValueVerifier and attaches to the given <see cref="PropertyValueVerifierArgs"/> instance.
    /// </summary>
    /// <param name="args">The PropertyValueVerifierArgs that the verifier will use as its primary configuration information resource.</param>
    protected PropertyValueVerifier(PropertyValueVerifierArgs<T> args) : base(args) {
    }

    /// <summary>
    /// Determines whether an itemToVerify is of type 'T'.
    /// </summary>
    /// <param name="itemToVerify">The target of the verification process.</param>
    /// <param name="triggerContext">The TriggerContext that contains the information on how this verifier was triggered.</param>
    /// <param name="verifierContext">The VerifierContext for this execution of the VerifierEngine.</param>
    /// <returns>A VerifierApplicability; either (Yes, No, or InsufficientInformation).</returns>
    /// <exception cref="VerifierException">If the itemToVerify is not of type 'T'.</exception>
    public override VerifierApplicability IsApplicable(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      // A wrong target type is treated as a programming error, not as "not applicable", so the
      // method throws; a null item throws as well.
      var typedItem = itemToVerify as T;
      if (typedItem == null) {
        throw BuildVerifierException("itemToVerify is not of type " + typeof(T));
      }
      return IsApplicableTyped(typedItem, triggerContext, verifierContext);
    }

    /// <summary>
    /// Verifies the itemToVerify and valueToVerify for the current verifier.
    /// </summary>
    /// <param name="itemToVerify">The instance containing the property to verify.</param>
    /// <param name="valueToVerify">The value of the item (currently or proposed) that is being verified.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>The result of the verification process.</returns>
    /// <exception cref="VerifierException">If the itemToVerify is not of type 'T'.</exception>
    protected override VerifierResult VerifyValue(object itemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      // The same type check is repeated because VerifyValue can be reached without going through
      // IsApplicable.
      var typedItem = itemToVerify as T;
      if (typedItem == null) {
        throw BuildVerifierException("itemToVerify is not of type " + typeof(T));
      }
      return VerifyValueTyped(typedItem, valueToVerify, triggerContext, verifierContext);
    }

    /// <summary>
    /// This method is equivalent to the IsApplicable method except that the itemToVerify is of type T.  An exception will be thrown before this method is invoked if it is not.
    /// </summary>
    /// <param name="itemToVerify">The instance to validate.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>The result of the verification process.</returns>
    protected virtual VerifierApplicability IsApplicableTyped(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      return VerifierApplicability.Yes;
    }

    /// <summary>
    /// This method is equivalent to the Verify method except that the instance is of type T.  An exception will be thrown before this method is invoked if it is not.
    /// </summary>
    /// <param name="itemToVerify">The instance containing the property to verify.</param>
    /// <param name="valueToVerify">The value of the item (currently or proposed) that is being verified.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>The result of the verification process.</returns>
    protected abstract VerifierResult VerifyValueTyped(T itemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext);

    private VerifierException BuildVerifierException(string message) {
      // The verifier's message info is appended so the failing rule can be identified.
      return new VerifierException(message + " Verifier: " + this.ErrorMessageInfo);
    }


  }

  /// <summary>
  /// A <see cref="Verifier" /> for which the verification logic is performed by a delegate. Though this verifier opreates off of
  /// a property's value, the value is not used during the supplied delegate but instead the owner of the property is supplied to the delegate.
  /// Generally this class should only be used to prototype verification logic, or for properties that are rarely changed.
  /// </summary>
  /// <typeparam name="T">The type that the value will be obtained from.</typeparam>
  public class DelegatePropertyValueVerifier<T> : PropertyValueVerifier<T>
    where T : class {
    /// <summary>
    /// Contructs a DelegateValueVerifier from the supplied inputs
    /// </summary>
    /// <param name="errorMessage">The error message</param>
    /// <param name="propertyName">The property to whose value we are going to check</param>
    /// <param name="isRequired">Indicates whether the property is required</param>
    /// <param name="verifierCondition">The condition we are going to trap against</param>
    public DelegatePropertyValueVerifier(string errorMessage, string propertyName, bool isRequired, ValueVerifierCondition<T> verifierCondition)
      : this(new DelegatePropertyValueVerifierArgs<T>(errorMessage, propertyName, isRequired, null, null, verifierCondition)) {
    }

    /// <summary>
    /// Contructs a DelegateValueVerifier from the supplied inputs
    /// </summary>
    /// <param name="errorMessage">The error message</param>
    /// <param name="propertyName">The property to whose value we are going to check</param>
    /// <param name="isRequired">Indicates whether the property is required</param>
    /// <param name="displayName">A friendlier display name for the property</param>
    /// <param name="verifierCondition">The condition we are going trap against</param>
    public DelegatePropertyValueVerifier(string errorMessage, string propertyName, bool isRequired, string displayName, ValueVerifierCondition<T> verifierCondition)
      : this(new DelegatePropertyValueVerifierArgs<T>(errorMessage, propertyName, isRequired, displayName, null, verifierCondition)) {
    }

    /// <summary>
    /// Contructs a DelegateValueVerifier from the supplied inputs
    /// </summary>
    /// <param name="args">The <see cref="DelegatePropertyValueVerifierArgs"/></param>
    public DelegatePropertyValueVerifier(DelegatePropertyValueVerifierArgs<T> args)
      : base(args) {
    }

    /// <summary>
    /// Typed args
    /// </summary>
    public DelegatePropertyValueVerifierArgs<T> TypedVerifierArgs {
      get {
        return (DelegatePropertyValueVerifierArgs<T>)VerifierArgs;
      }
    }

    /// <summary>
    /// This method is equivalent to the IsApplicable method except that the itemToVerify is of type T.  An exception will be thrown before this method is invoked if it is not.
    /// </summary>
    /// <param name="itemToVerify">The instance to validate.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>The result of the verification process.</returns>
    protected override VerifierApplicability IsApplicableTyped(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      // With no constraint delegate, the verifier always applies.
      if (TypedVerifierArgs.ApplicabilityConstraint != null) return TypedVerifierArgs.ApplicabilityConstraint(itemToVerify, triggerContext, verifierContext);
      return VerifierApplicability.Yes;
    }

    /// <summary>
    /// This method is equivalent to the Verify method except that the instance is of type T.  An exception will be thrown before this method is invoked if it is not.
    /// </summary>
    /// <param name="itemToVerify">The instance to validate.</param>
    /// <param name="valueToVerify">Normally this is the property value of the property that is being verified on the instance. In the case that the verifier is being
    /// evaluated before a proposed change is accepted it's the proposed new value.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>The result of the verification process.</returns>
    protected override VerifierResult VerifyValueTyped(T itemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      // The condition receives the owning instance and the current or proposed value, but not the
      // trigger context.
      var r = TypedVerifierArgs.VerifierCondition(itemToVerify, valueToVerify, verifierContext);
      return r;
    }
  }

}
