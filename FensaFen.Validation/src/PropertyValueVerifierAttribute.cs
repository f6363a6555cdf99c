using FensaFen.Core;
using System;
using System.ComponentModel;

namespace FensaFen.Validation {
  /// <summary>
  /// An Attribute used to describe a validation rule that could be attached to either a type or a property.
  /// </summary>
  public abstract class PropertyValueVerifierAttribute : VerifierAttribute {
    /// <summary>
    /// The Attribute used to identify a <see cref="Verifier" />, that either applies to a <see cref="Type" />,
    /// or a <see langword="property" />.
    /// </summary>
    public PropertyValueVerifierAttribute() { }

    /// <summary>
    /// A display name is used within default error messages to heip identify the property for which validation failed.
    /// </summary>
    public string DisplayName {
      get { return _displayName; }
      set { _displayName = value; }
    }

    /// <summary>
    /// A boolean value indicating whether a value is required. For most RangeVerifierAttributes default to true.
    /// </summary>
    public virtual bool IsRequired {
      // Null means the value was never set; callers that need to tell "unset" from false use
      // GetIsRequired.
      get { return _isRequired ?? false; }
      set { _isRequired = value; }
    }

    /// <summary>
    /// A boolean value indicating whether a null and a zero length string should be treated as the same.
    /// </summary>
    public bool ShouldTreatEmptyStringAsNull {
      // Empty strings are treated as null by default when the property is read, but
      // GetShouldTreatEmptyStringAsNull still returns null if the value was never set.
      get { return _shouldTreadEmptyStringAsNull ?? true; }
      set { _shouldTreadEmptyStringAsNull = value; }
    }

    /// <summary>
    /// Returns the explicitly set IsRequired value, or null if it was never set.
    /// </summary>
    public Nullable<bool> GetIsRequired() {
      return _isRequired;
    }

    /// <summary>
    /// A boolean value indicating whether a null and a zero length string should be treated as the same.
    /// </summary>
    public Nullable<bool> GetShouldTreatEmptyStringAsNull() {
      return _shouldTreadEmptyStringAsNull;
    }

    private string _displayName;
    private Nullable<bool> _isRequired;
    private Nullable<bool> _shouldTreadEmptyStringAsNull;
  }
}
