using System;
using System.Collections.Generic;

namespace FensaFen.Verification {
  /// <summary>
  /// Verifier that checks to see if a property value falls within the specified minimum and maximum values.
  /// </summary>
  /// <typeparam name="T">Type of class</typeparam>
  /// <remarks>
  /// A RangeVerifier is any verifier that returns an Error state if the property value falls outsie (i.e. not greater than
  /// or equal to the minimum value and not less than or equal to the maximum value) of of the specified values.
  /// 
  /// If the MinValue property is set to null the minimum value is not used when evaluating the value being verified.  Similarly,
  /// if the MaxValue property is set to null the maximum value is not used when evaluating the value being verified.
  /// </remarks>
  public class RangeVerifier<T> : PropertyValueVerifier where T: struct {

    #region Init

    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVerifier{T}"/> class.
    /// </summary>
    /// <param name="pApplicableType">Type used for evaluating the verifier.</param>
    /// <param name="pPropertyName">Name of the property being verified.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pMinValue">Minimum value</param>
    /// <param name="pIncludeMinEndPoint">Whether minimum value is a valid value.</param>
    /// <param name="pMaxValue">Maximum value.</param>
    /// <param name="pIncludeMaxEndPoint">Whether maximum value is a valid value.</param>
    public RangeVerifier(Type pApplicableType, String pPropertyName,
      bool pIsRequired,
      Nullable<T> pMinValue, bool pIncludeMinEndpoint,
      Nullable<T> pMaxValue, bool pIncludeMaxEndpoint)
      : base(new RangeVerifierArgs<T>(
        pApplicableType, pPropertyName, pIsRequired, null,
        pMinValue, pIncludeMinEndpoint,
        pMaxValue, pIncludeMaxEndpoint)) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVerifier{T}"/> class.
    /// </summary>
    /// <param name="pPropertyDescriptor">Descriptor for the property to use when evaluting the value.</param>
    /// <param name="pIsRequired">Indicates whether a value is required.</param>
    /// <param name="pMinValue">Minimum value</param>
    /// <param name="pIncludeMinEndPoint">Whether minimum value is a valid value.</param>
    /// <param name="pMaxValue">Maximum value.</param>
    /// <param name="pIncludeMaxEndPoint">Whether maximum value is a valid value.</param>
    public RangeVerifier(
      System.ComponentModel.PropertyDescriptor pPropertyDescriptor, bool pIsRequired,
      Nullable<T> pMinValue, bool pIncludeMinEndpoint,
      Nullable<T> pMaxValue, bool pIncludeMaxEndpoint)
      : base(new RangeVerifierArgs<T>(
        pPropertyDescriptor, pIsRequired, null,
        pMinValue, pIncludeMinEndpoint,
        pMaxValue, pIncludeMaxEndpoint)) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="RangeVerifier{T}"/> class
    /// from a <see cref="RangeVerifierArgs{T}" /> object that describes the arguments to use.
    /// </summary>
    /// <param name="pArgs">Arguments to use.</param>
    public RangeVerifier(RangeVerifierArgs<T> pArgs) : base(new RangeVerifierArgs<T>(pArgs)) { }

    #endregion

    #region Properties

    /// <summary>
    /// Text describing the validation rules of the verifier.
    /// </summary>
    public override string Description {
      // The text has at most two parts: a minimum clause and a maximum clause, joined only when
      // both bounds are set.
      get {
        string resultMinMax = null;
        string resultMin = null;
        string resultMax = null;

        // A null bound adds no clause, so a verifier with neither bound describes as null.
        if (MinValue.HasValue) {
          //do not include Not Required portion!  Description isn't
          //meant to include that.
          string localError = IncludeMinEndpoint ? MinValueResource : MinValueExclusiveResource;
          resultMin = String.Format(localError,
            DisplayName, MinValue.Value);
        }
        if (MaxValue.HasValue) {
          //do not include Not Required portion!  Description isn't
          //meant to include that.
          string localError = IncludeMaxEndpoint ? MaxValueResource : MaxValueExclusiveResource;
          resultMax = String.Format(localError,
            DisplayName, MaxValue.Value);
        }

        // The next three checks pick the result: when only one clause exists it is used alone, and
        // when both exist they are joined with the "and" resource.
        if (resultMin == null) {
          resultMinMax = resultMax;
        }

        if (resultMax == null) {
          resultMinMax = resultMin;
        }

        // Reached with resultMinMax still null only when both clauses exist or neither does; with
        // neither, formatting with two nulls gives " and " rather than null.
        if (resultMinMax == null) {
          resultMinMax = String.Format(VerifierErrorsResource.VerifierAnd, resultMin, resultMax);
        }

        return resultMinMax;
      }
    }

    /// <summary>
    /// Minimum value.
    /// </summary>
    public Nullable<T> MinValue {
      get { return TypedVerifierArgs.MinValue; }
      set { TypedVerifierArgs.MinValue = value; }
    }

    /// <summary>
    /// Maximum value.
    /// </summary>
    public Nullable<T> MaxValue {
      get { return TypedVerifierArgs.MaxValue; }
      set { TypedVerifierArgs.MaxValue = value; }
    }

    /// <summary>
    /// Whether minimum value is included as a valid value.
    /// </summary>
    public bool IncludeMinEndpoint {
      get { return TypedVerifierArgs.IncludeMinEndpoint; }
      set { TypedVerifierArgs.IncludeMinEndpoint = value; }
    }

    /// <summary>
    /// Whether maximum value is included as a valid value.
    /// </summary>
    public bool IncludeMaxEndpoint {
      get { return TypedVerifierArgs.IncludeMaxEndpoint; }
      set { TypedVerifierArgs.IncludeMaxEndpoint = value; }
    }

    /// <summary>
    /// Resource reference for minimum value message.
    /// </summary>
    protected virtual string MinValueResource { get { return VerifierErrorsResource.VerifierMinValue; } }

    /// <summary>
    /// Resource reference for maximum value message.
    /// </summary>
    protected virtual string MaxValueResource { get { return VerifierErrorsResource.VerifierMaxValue; } }

    /// <summary>
    /// Resource reference for exclusive minimum value message.
    /// </summary>
    protected virtual string MinValueExclusiveResource { get { return VerifierErrorsResource.VerifierMinValueExclusive; } }

    /// <summary>
    /// Resource reference for exclusive maximum value message.
    /// </summary>
    protected virtual string MaxValueExclusiveResource { get { return VerifierErrorsResource.VerifierMaxValueExclusive; } }

    /// <summary>
    /// Typed copy of the verifier's VerifierArgs property.
    /// </summary>
    public RangeVerifierArgs<T> TypedVerifierArgs {
      // The cast holds because every constructor hands the base a RangeVerifierArgs of the same T.
      get { return (RangeVerifierArgs<T>)this.VerifierArgs; }
    }

    #endregion Properties

    #region Evaluation

    /// <summary>
    /// Verifies the value being proposed for a property.
    /// </summary>
    /// <param name="pItemToVerify">Object containing the value to verify.</param>
    /// <param name="pValueToVerify">Value to verify.</param>
    /// <param name="pTriggerContext">Information about the context which caused the value verification.</param>
    /// <param name="pVerifierContext">Additional context information used for the verification operation.</param>
    /// <returns>Result of verifying the property value.</returns>
    protected override VerifierResult VerifyValue(
      object pItemToVerify, object pValueToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {

      // A null value passes; whether a value is required is decided in Verify, so no conversion
      // or range check applies to it here.
      if (pValueToVerify == null) {
        return new VerifierResult(true);
      }

      // box unboxing okay - typed to T type at construction
      T value = (T)Convert.ChangeType(pValueToVerify, typeof(T));

      // Starts true so that a missing bound never fails the value; each set bound can only narrow
      // it.
      bool isInRange = true;

      // Inclusive uses >=, exclusive uses >. Example: with a minimum of 5, the value 5 passes only
      // when IncludeMinEndpoint is true.
      if (MinValue.HasValue) {
        isInRange = IncludeMinEndpoint ?
          Comparer<T>.Default.Compare(value, MinValue.Value) >= 0 :
          Comparer<T>.Default.Compare(value, MinValue.Value) > 0;
      }

      // The maximum is tested only after the minimum passes, so one failure is enough to produce
      // Error.
      if (isInRange) {
        if (MaxValue.HasValue) {
          isInRange = IncludeMaxEndpoint ?
            Comparer<T>.Default.Compare(value, MaxValue.Value) <= 0 :
            Comparer<T>.Default.Compare(value, MaxValue.Value) < 0;
        }
      }

      if (isInRange) {
        return new VerifierResult(VerifierResultCode.Ok);
      }

      return new VerifierResult(VerifierResultCode.Error);
    }

    #endregion Evaluation
  }
}
