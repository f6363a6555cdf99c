using System;

namespace FensaFen.Verification {

  /// <summary>
  /// Base class for all attributes that are used to represent a PropertyValueVerifier.
  /// </summary>
  public abstract class PropertyValueVerifierAttribute : VerifierAttribute {
    private String mDisplayName;
    /// <summary>
    /// Nullable so that "never set" is distinguishable from an explicit false.
    /// </summary>
    private Boolean? mIsRequired;

    /// <summary>
    /// Gets or sets the display name of the property that will be reported when
    /// the verifier fails.
    /// </summary>
    public String DisplayName {
      get => mDisplayName;
      set => mDisplayName = value;
    }

    /// <summary>
    /// Gets or sets whether or not a non-null value is required.
    /// </summary>
    /// <returns>The value set, or false if the setter was never called.</returns>
    public virtual Boolean IsRequired {
      // Unset reads as false; call GetIsRequired to tell unset apart from false.
      get => mIsRequired.GetValueOrDefault();
      set => mIsRequired = value;
    }

    /// <summary>
    /// Gets the value of IsRequired
    /// </summary>
    /// <returns>Value of the IsRequired if setter is called; otherwise, null.</returns>
    public Boolean? GetIsRequired() {
      // Null means IsRequired was never assigned.
      return mIsRequired;
    }
  }
}
