using System;

namespace FensaFen.Verification {
  /// <summary>
  /// Attribute used to create and configure RangeVerifiers.
  /// </summary>
  public abstract class RangeVerifierAttribute : PropertyValueVerifierAttribute {

    #region Properties

    /// <summary>
    /// Whether a value is required.
    /// </summary>
    /// <remarks>
    /// The value of this property will be the saved value if set else it will return true in the present of
    /// a minimum value defined as <see cref="MinValueCore" /> and it will return false in the absence.
    /// </remarks>
    public override bool IsRequired {
      // An explicitly set value wins. Otherwise a value is required exactly when a minimum is
      // given, so a rule with only a maximum accepts an empty value.
      get {
        bool? isRequired = GetIsRequired();
        return isRequired == null ? MinValueCore != null : (bool)isRequired;
      }
      set {
        base.IsRequired = value;
      }
    }

    /// <summary>
    /// Whether minimum value is a valid value.
    /// </summary>
    public bool IncludeMinEndpoint {
      get { return mIncludeMinEndpoint; }
      set { mIncludeMinEndpoint = value; }
    }

    /// <summary>
    /// Whether maximum value is a valid value.
    /// </summary>
    public bool IncludeMaxEndpoint {
      get { return mIncludeMaxEndpoint; }
      set { mIncludeMaxEndpoint = value; }
    }

    /// <summary>
    /// Minimum value.
    /// </summary>
    protected object MinValueCore {
      get { return mMinValue; }
      set { mMinValue = value; }
    }

    /// <summary>
    /// Maximum value.
    /// </summary>
    protected object MaxValueCore {
      get { return mMaxValue; }
      set { mMaxValue = value; }
    }

    #endregion

    /// <summary>
    /// Constructs a new instance of a RangeVerifier using the parameters specified in the attribute.
    /// </summary>
    /// <param name="pApplicableType">Type used for evaluating the verifier.</param>
    /// <param name="pPropertyName">Name of the property being verified.</param>
    protected Verifier BuildVerifierCore<TVerifier, TDataType>(Type pApplicableType, string pPropertyName) where TDataType : struct {

      // The stored bounds are boxed objects and are unboxed to Nullable<TDataType>, so they must
      // hold exactly TDataType or be null; a boxed long given for an int range fails the cast.
      RangeVerifierArgs<TDataType> args = new RangeVerifierArgs<TDataType>(
        pApplicableType, pPropertyName, this.IsRequired, this.DisplayName,
        (Nullable<TDataType>)mMinValue, this.IncludeMinEndpoint,
        (Nullable<TDataType>)mMaxValue, this.IncludeMaxEndpoint);

      // TVerifier must have a public constructor taking RangeVerifierArgs<TDataType>, or creation
      // fails at run time.
      return (Verifier)Activator.CreateInstance(typeof(TVerifier), args);
    }

    /// <summary>
    /// Returns the minimum value used to define the valid range.
    /// </summary>
    /// <returns>Minimum value used to define valid range.</returns>
    /// <remarks>
    /// This method allows the creation of the range object.
    /// </remarks>
    public object GetMinValue() { return mMinValue; }

    /// <summary>
    /// Returns the maximum value used to define the valid range.
    /// </summary>
    /// <returns>Maximum value used to define valid range.</returns>
    /// <remarks>
    /// This method allows the creation of the range object.
    /// </remarks>
    public object GetMaxValue() { return mMaxValue; }

    #region Private Variables

    private object mMinValue;
    private object mMaxValue;
    /// <summary>
    /// Attribute-built ranges are inclusive at both ends unless set otherwise.
    /// </summary>
    private bool mIncludeMinEndpoint = true;
    private bool mIncludeMaxEndpoint = true;

    #endregion
  }
}
