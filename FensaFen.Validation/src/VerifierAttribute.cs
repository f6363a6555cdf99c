using System;


namespace FensaFen.Validation {
  /// <summary>
  /// An Attribute used to describe a generalized verifier that could be attached to either a type or a property
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
  public abstract class VerifierAttribute : Attribute {
    /// <summary>
    /// The Attribute used to identify a <see cref="Verifier" />, that either applies to a <see cref="Type" />,
    /// or a <see langword="property" />.
    /// </summary>
    protected VerifierAttribute() { }

    /// <summary> This method is called to create the Verifier described by this attribute. </summary>
    /// <param name="declaringType">The target type.</param>
    /// <param name="propertyName">An optional property name. This is <c>null</c> if the attribute is being declared on the target type.</param>
    protected abstract Verifier BuildVerifierCore(Type declaringType, string propertyName);

    /// <summary> Builds the Verifier described by this attribute and applies the attribute's settings to it. </summary>
    /// <param name="declaringType">The target type.</param>
    /// <param name="propertyName">An optional property name. This is <c>null</c> if the attribute is being declared on the target type.</param>
    public Verifier BuildVerifier(Type declaringType, string propertyName) {
      var verifier = BuildVerifierCore(declaringType, propertyName);
      UpdateVerifierArgs(verifier.VerifierArgs);
      return verifier;
    }

    /// <summary>
    /// The attribute's SortValue and Tag always overwrite the args. Execution modes and message
    /// settings are copied only when they are set, so the verifier's own defaults otherwise stay.
    /// </summary>
    private void UpdateVerifierArgs(VerifierArgs args) {
      args.SortValue = SortValue;
      args.Tag = Tag;
      if (ExecutionModes != VerifierExecutionModes.Inherit) {
        args.VerifierOptions.ExecutionModes = ExecutionModes;
      }
      if (!String.IsNullOrEmpty(ErrorMessage)) {
        args.ErrorMessageInfo.ErrorMessage = ErrorMessage;
      }
      if (!String.IsNullOrEmpty(ErrorMessageResourceName)) {
        args.ErrorMessageInfo.ResourceName = ErrorMessageResourceName;
      }
      if (ErrorMessageResourceType != null) {
        args.ErrorMessageInfo.ResourceType = ErrorMessageResourceType;
      }
    }

    /// <summary>
    /// The <see cref="VerifierExecutionModes"/> that should be used during execution of the <see cref="Verifier"/>.
    /// Normally the VerifierEngine controls this setting. For a verifier to be executed, the execution mode must match that of the VerifierEngine.
    /// </summary>
    public VerifierExecutionModes ExecutionModes { get; set; }

    /// <summary>The sorting order for execution for this verifier.</summary> 
    public double SortValue { get; set; }

    /// <summary>
    /// A custom value that is stored in the verifier. Purely a user convenience. Used to identify verifiers for specific circumstances.
    /// </summary>
    public string Tag { get; set; }

    /// <summary>
    /// A user specified error message.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// The name of the resource holding a user specified error message.
    /// Allows message to be defined in a locale specific file.
    /// </summary>
    public string ErrorMessageResourceName { get; set; }

    /// <summary>
    /// A Type defining the ResourceManager that should be used to obtain the
    /// the ErrorMessage from the <see cref="ErrorMessageResourceName"/>.
    /// </summary>
    public Type ErrorMessageResourceType { get; set; }

  }
}
