using System;
using System.Runtime.Serialization;
using FensaFen.Core.Configuration;
namespace FensaFen.Validation {
  /// <summary>
  /// Args for verifiers that check one property value of the applicable type.
  /// </summary>
  [DataContract]
  public class PropertyValueVerifierArgs : VerifierArgs {

    /// <summary>
    /// shouldTreatEmptyStringAsNull stays null unless given; null leaves the decision to some other
    /// setting.
    /// </summary>
    public PropertyValueVerifierArgs(Type applicableType, string propertyName, bool isRequired, string displayName, bool? shouldTreatEmptyStringAsNull = null) {
      ApplicableType = applicableType;
      _propertyName = propertyName;
      _isRequired = isRequired;
      _displayName = displayName;
      _shouldTreatEmptyStringAsNull = shouldTreatEmptyStringAsNull;
    }

    public PropertyValueVerifierArgs(PropertyValueVerifierArgs args) : base(args) {
      // The base copy constructor has already copied ApplicableType, so this assignment repeats
      // it.
      ApplicableType = args.ApplicableType;
      _propertyName = args._propertyName;
      _isRequired = args._isRequired;
      _displayName = args._displayName;
      _shouldTreatEmptyStringAsNull = args._shouldTreatEmptyStringAsNull;
    }


    public PropertyValueVerifierArgs(VerifierElement element) : base(element) {
      // A propertyName is mandatory in configuration; without one a VerifierException names the
      // verifier and applicable types.
      _propertyName = element.GetValue<string>("propertyName");
      if (_propertyName == null) {
        var msg = String.Format("Valid propertyName is required for verifierType='{0}', applicableType='{1}'.",
          element.VerifierTypeName, element.ApplicableTypeName);
        throw new VerifierException(msg);
      }
      // A RequiredValueVerifier, or any type derived from it, is always required, whatever the
      // isRequired setting says.
      _isRequired = typeof(RequiredValueVerifier).IsAssignableFrom(element.VerifierType) || element.GetValue<bool>("isRequired");
      // The configuration path never sets ShouldTreatEmptyStringAsNull, so it stays null.
      _displayName = element.GetValue<string>("displayName");
    }

    public string PropertyName {
      get { return _propertyName; }
    }

    public string DisplayName {
      get { return _displayName; }
    }

    public bool IsRequired {
      get { return _isRequired; }
    }

    public bool? ShouldTreatEmptyStringAsNull {
      get { return _shouldTreatEmptyStringAsNull; }
    }

    [DataMember]
    private string _propertyName;

    [DataMember]
    private string _displayName;

    [DataMember]
    private bool _isRequired;

    [DataMember]
    private bool? _shouldTreatEmptyStringAsNull;

  }

  /// <summary>
  /// Creates a verifier args whose "applicableType" is a specific .NET type.
  /// </summary>
  /// <typeparam name="T">The applicable type.</typeparam>
  public class PropertyValueVerifierArgs<T> : PropertyValueVerifierArgs {

    public PropertyValueVerifierArgs(string propertyName, bool isRequired, string displayName) :
      base(typeof(T), propertyName, isRequired, displayName) {}

    public PropertyValueVerifierArgs(PropertyValueVerifierArgs<T> args) : base(args) {
    }
    public PropertyValueVerifierArgs(VerifierElement element) : base(element) {}

  }

  /// <summary>
  /// Combined class describing both "when" to run a verifier and "how" to determine errors.
  /// "When" is determined by whether <paramref name="isRequired"/> is true or false. "How" is determined by the 
  /// verifierCondition.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class DelegatePropertyValueVerifierArgs<T> : PropertyValueVerifierArgs<T> {

    /// <summary>
    /// Create a verifier args whose applicableType is the type T.
    /// </summary>
    /// <param name="verifierCondition">The VerifierCondition that defines this verifier. May not be null.</param>
    public DelegatePropertyValueVerifierArgs(string errorMessage, string propertyName, bool isRequired, string displayName, ApplicabilityConstraint<T> applicabilityConstraint, ValueVerifierCondition<T> verifierCondition) : base(propertyName, isRequired, displayName) {
      // The message is assigned before the null check, so a null verifierCondition still throws
      // ArgumentNullException before the object can be used.
      ErrorMessageInfo.ErrorMessage = errorMessage;
      if (verifierCondition == null) {
        throw new ArgumentNullException("verifierCondition");
      }
      _applicabilityConstraint = applicabilityConstraint;
      _verifierCondition = verifierCondition;

    }

    public ApplicabilityConstraint<T> ApplicabilityConstraint {
      get { return _applicabilityConstraint; }
    }

    public ValueVerifierCondition<T> VerifierCondition {
      get { return _verifierCondition; }
    }

    private readonly ApplicabilityConstraint<T> _applicabilityConstraint;
    private readonly ValueVerifierCondition<T> _verifierCondition; 
  }
}
