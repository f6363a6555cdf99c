using System;
using System.ComponentModel;
using FensaFen.Util;

namespace FensaFen.Verification {

  /// <summary>
  /// Configurations args for property value verifiers
  /// </summary>
  [Serializable]
  public class PropertyValueVerifierArgs : VerifierArgs {
    private readonly String mPropertyName;
    private readonly String mDisplayName;
    private readonly Boolean mIsRequired;
    /// <summary>
    /// Descriptors are not serializable, so after deserialization the property getter looks the
    /// descriptor up again.
    /// </summary>
    [NonSerialized]
    private PropertyDescriptor mPropertyDescriptor;

    /// <summary>
    /// Name of the property to verify
    /// </summary>
    public String PropertyName => mPropertyName;

    /// <summary>
    /// User readable display name
    /// </summary>
    public String DisplayName => mDisplayName;

    /// <summary>
    /// Whether or not a null value is allowed
    /// </summary>
    public Boolean IsRequired => mIsRequired;

    /// <summary>
    /// Descriptor object for the property to verify
    /// </summary>
    public PropertyDescriptor PropertyDescriptor => mPropertyDescriptor ?? (mPropertyDescriptor = mPropertyDescriptor = PropertyDescriptorFns.GetPropertyDescriptor(ApplicableType, PropertyName));

    /// <summary>
    /// Constructs a new instance
    /// </summary>
    /// <param name="pApplicableType">Type whose property to verify</param>
    /// <param name="pPropertyName">Name of the property that will be verified.</param>
    /// <param name="pIsRequired">Whether or not the property is required to be non-null</param>
    /// <param name="pDisplayName">User readable display name</param>
    public PropertyValueVerifierArgs(Type pApplicableType, String pPropertyName, Boolean pIsRequired, String pDisplayName) {
      ApplicableType = pApplicableType;
      mPropertyName = pPropertyName;
      mIsRequired = pIsRequired;
      mDisplayName = pDisplayName;

      // The descriptor is resolved eagerly; a bad property name shows up here or on first use,
      // depending on PropertyDescriptorFns.
      mPropertyDescriptor = PropertyDescriptorFns.GetPropertyDescriptor(ApplicableType, pPropertyName);
    }

    /// <summary>
    /// Constructs a new instance
    /// </summary>
    /// <param name="pPropertyDescriptor">Descriptor object for a property that will be verified</param>
    /// <param name="pIsRequired">Whether or not the property is required to be non-null</param>
    /// <param name="pDisplayName">User readable display name</param>
    public PropertyValueVerifierArgs(PropertyDescriptor pPropertyDescriptor, Boolean pIsRequired, String pDisplayName) {
      // The type and name come from the descriptor, so both always match it; a null descriptor
      // throws here.
      ApplicableType = pPropertyDescriptor.ComponentType;
      mPropertyName = pPropertyDescriptor.Name;
      mIsRequired = pIsRequired;
      mDisplayName = pDisplayName;

      mPropertyDescriptor = pPropertyDescriptor;
    }

    /// <summary>
    /// Constructs a copy of another instance
    /// </summary>
    /// <param name="pArgs">Instance to clone</param>
    public PropertyValueVerifierArgs(PropertyValueVerifierArgs pArgs) : base(pArgs) {
      ApplicableType = pArgs.ApplicableType;
      mPropertyName = pArgs.mPropertyName;
      mIsRequired = pArgs.mIsRequired;
      mDisplayName = pArgs.mDisplayName;
      // The descriptor instance is shared with the copied args.
      mPropertyDescriptor = pArgs.mPropertyDescriptor;
    }

    /// <summary>
    /// Constructs a new instance 
    /// </summary>
    /// <param name="pElement">Config element data to configure an instance of this class.</param>
    public PropertyValueVerifierArgs(VerifierElement pElement) : base(pElement) {
      mPropertyName = pElement.GetValue<String>("propertyName");
      // A config entry without propertyName cannot be bound to any property.
      if (mPropertyName == null) {
        throw new VerifierException("Valid propertyName is required for verifierType='" + pElement.VerifierTypeName + "', applicableType='" + pElement.ApplicableTypeName + "'.");
      }
      // Verifiers assignable to RequiredValueVerifier are always required, whatever isRequired
      // says.
      mIsRequired = typeof(RequiredValueVerifier).IsAssignableFrom(pElement.VerifierType) || pElement.GetValue<bool>("isRequired");
      mDisplayName = pElement.GetValue<String>("displayName");
      // Unlike the other constructors, ApplicableType is not set here; the descriptor uses the
      // element's type.
      mPropertyDescriptor = PropertyDescriptorFns.GetPropertyDescriptor(pElement.ApplicableType, mPropertyName);
    }
  }

  /// <summary>
  /// Type-constrained Verifier args for PropertyValueVerifier
  /// </summary>
  /// <typeparam name="T">Entity type to constrain the verifier to</typeparam>
  public class PropertyValueVerifierArgs<T> : PropertyValueVerifierArgs {
    /// <summary>
    /// Creates a new instance
    /// </summary>
    /// <param name="pPropertyName">Name of the property that will be verified.</param>
    /// <param name="pIsRequired">Whether or not the property is required to be non-null</param>
    /// <param name="pDisplayName">User readable display name</param>
    public PropertyValueVerifierArgs(String pPropertyName, Boolean pIsRequired, String pDisplayName) : 
      base(typeof(T), pPropertyName, pIsRequired, pDisplayName) {
    }

    /// <summary>
    /// Creates a new instance
    /// </summary>
    /// <param name="pPropertyDescriptor">Descriptor object for a property that will be verified</param>
    /// <param name="pIsRequired">Whether or not the property is required to be non-null</param>
    /// <param name="pDisplayName">User readable display name</param>
    public PropertyValueVerifierArgs(PropertyDescriptor pPropertyDescriptor, Boolean pIsRequired, String pDisplayName) : 
      base(pPropertyDescriptor, pIsRequired, pDisplayName) {
      // An exact type match is required; a descriptor taken from a base or derived type is
      // rejected.
      if (pPropertyDescriptor.ComponentType != typeof(T)) {
        throw new ArgumentException(String.Format("Type mismatch: PropertyDescriptor for type: {0} cannot be used on a verifier for type {1}", pPropertyDescriptor.ComponentType, typeof(T)));
      }
    }

    /// <summary>
    /// Constructs a copy of another instance
    /// </summary>
    public PropertyValueVerifierArgs(PropertyValueVerifierArgs<T> pArgs) : base(pArgs) { }

    /// <summary>Initializes a new instance of the Verifier class.  
    /// Method is internal process for the configuration API.</summary>
    /// <param name="pElement">Config element data to configure an instance of this class.</param>
    public PropertyValueVerifierArgs(VerifierElement pElement) : base(pElement) { }
  }
}
