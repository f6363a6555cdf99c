using System;

namespace FensaFen.Verification {
  /// <summary>
  /// Encapsulated arguments for range verifiers.
  /// </summary>
  /// <typeparam name="T">Value which the range applies.</typeparam>
  /// <remarks>
  /// This class provides additional min and max value properties which are typed to a specified class.
  /// 
  /// If a minimum or maximum values are not provided (i.e. null) then those checks will not be applied.
  /// 
  /// For example, if the MinValue property is set to null the IncludeMinEndpoint property always returns false.
  /// Similarly, if the MaxValue property is set to null the IncludeMaxEndpoint property always returns false.
  /// </remarks>
  [Serializable]
  public class RangeVerifierArgs<T> : PropertyValueVerifierArgs where T: struct {

    #region Args

    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVerifierArgs{T}"/> class.
    /// </summary>
    /// <param name="pApplicableType">Type used for evaluating the verifier.</param>
    /// <param name="pPropertyName">Name of the property being verified.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pDisplayName">Openly presentable string for the property.</param>
    /// <param name="pMinValue">Minimum value</param>
    /// <param name="pIncludeMinEndPoint">Whether minimum value is a valid value.</param>
    /// <param name="pMaxValue">Maximum value.</param>
    /// <param name="pIncludeMaxEndPoint">Whether maximum value is a valid value.</param>
    public RangeVerifierArgs(Type pApplicableType, String pPropertyName,
      bool pIsRequired,
      String pDisplayName,
      Nullable<T> pMinValue, bool pIncludeMinEndpoint,
      Nullable<T> pMaxValue, bool pIncludeMaxEndpoint)
      : base(pApplicableType, pPropertyName, pIsRequired, pDisplayName) {
      // Endpoint flags are stored as given, but the IncludeMinEndpoint and IncludeMaxEndpoint
      // getters report false while their bound is null.
      this.mMinValue = pMinValue;
      this.mMaxValue = pMaxValue;
      this.mIncludeMinEndpoint = pIncludeMinEndpoint;
      this.mIncludeMaxEndpoint = pIncludeMaxEndpoint;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVerifierArgs{T}"/> class.
    /// </summary>
    /// <param name="pPropertyDescriptor">Descriptor for the property to use when evaluting the value.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pDisplayName">Openly presentable string for the property.</param>
    /// <param name="pMinValue">Minimum value</param>
    /// <param name="pIncludeMinEndPoint">Whether minimum value is a valid value.</param>
    /// <param name="pMaxValue">Maximum value.</param>
    /// <param name="pIncludeMaxEndPoint">Whether maximum value is a valid value.</param>
    public RangeVerifierArgs(
      System.ComponentModel.PropertyDescriptor pPropertyDescriptor, bool pIsRequired,
      String pDisplayName,
      Nullable<T> pMinValue, bool pIncludeMinEndpoint,
      Nullable<T> pMaxValue, bool pIncludeMaxEndpoint)
      : base(pPropertyDescriptor, pIsRequired, pDisplayName) {

      this.mMinValue = pMinValue;
      this.mMaxValue = pMaxValue;
      this.mIncludeMinEndpoint = pIncludeMinEndpoint;
      this.mIncludeMaxEndpoint = pIncludeMaxEndpoint;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVerifierArgs{T}"/> class 
    /// from a <see cref="RangeVerifierArgs{T}" /> object that describes the arguments to use.
    /// </summary>
    /// <param name="pArgs">Arguments to use.</param>
    public RangeVerifierArgs(RangeVerifierArgs<T> pArgs) : base(pArgs) {
      // Bounds are read through their properties and the flags from the raw fields, so an
      // inclusive flag set while its bound was null is kept in the copy.
      this.mMinValue = pArgs.MinValue;
      this.mMaxValue = pArgs.MaxValue;
      this.mIncludeMinEndpoint = pArgs.mIncludeMinEndpoint;
      this.mIncludeMaxEndpoint = pArgs.mIncludeMaxEndpoint;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVerifierArgs{T}"/> class 
    /// from a <see cref="VerifierElement" /> object that describes the arguments to use.
    /// </summary>
    /// <param name="pElement">Element to use.</param>
    public RangeVerifierArgs(VerifierElement pElement) : base(pElement) {
      // A missing minValue or maxValue attribute leaves that bound null, so that side is not
      // checked.
      this.mMinValue = (Nullable<T>)pElement.GetValue("minValue", typeof(Nullable<T>));
      this.mMaxValue = (Nullable<T>)pElement.GetValue("maxValue", typeof(Nullable<T>));
      // An absent includeMinEndpoint attribute makes the endpoint inclusive; it is excluded only
      // when explicitly set to false.
      this.mIncludeMinEndpoint = pElement["includeMinEndpoint"] == null || pElement.GetValue<bool>("includeMinEndpoint");
      // The same default applies to the maximum: inclusive unless explicitly set to false.
      this.mIncludeMaxEndpoint = pElement["includeMaxEndpoint"] == null || pElement.GetValue<bool>("includeMaxEndpoint");
    }

    #endregion

    #region Properties

    /// <summary>
    /// Minimum value.
    /// </summary>
    public Nullable<T> MinValue {
      get { return mMinValue; }
      set { mMinValue = value; }
    }

    /// <summary>
    /// Maximum value.
    /// </summary>
    public Nullable<T> MaxValue {
      get { return mMaxValue; }
      set { mMaxValue = value; }
    }

    /// <summary>
    /// Whether minimum value is a valid value.
    /// </summary>
    /// <remarks>
    /// This property will be set to false if the minimum property is not set.
    /// </remarks>
    public bool IncludeMinEndpoint {
      // Reports false whenever there is no minimum, whatever flag was stored, so callers can't
      // treat a missing bound as inclusive.
      get {
        if (!MinValue.HasValue) {
          return false;
        }

        return mIncludeMinEndpoint;
      }
      set { mIncludeMinEndpoint = value; }
    }

    /// <summary>
    /// Whether maximum value is a valid value.
    /// </summary>
    /// <remarks>
    /// This property will be set to false if the maximum property is not set.
    /// </remarks>
    public bool IncludeMaxEndpoint {
      // Reports false whenever there is no maximum, whatever flag was stored.
      get {
        if (!MaxValue.HasValue) {
          return false;
        }

        return mIncludeMaxEndpoint;
      }
      set { mIncludeMaxEndpoint = value; }
    }

    #endregion
    #region Private Variables

    private Nullable<T> mMinValue;
    private Nullable<T> mMaxValue;
    private bool mIncludeMinEndpoint;
    private bool mIncludeMaxEndpoint;

    #endregion
  }
}
