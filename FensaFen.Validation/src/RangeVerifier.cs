using System;
using System.Collections.Generic;
using System.Threading;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// A Verifier that validates whether a property value falls within a specified range of values.
  /// This verifier requires that the property value implement the <see cref="IComparable" /> interface.
  /// </summary>
  /// <typeparam name="T">A struct type that will be the target type for this verifier.</typeparam>
  public class RangeVerifier<T> : PropertyValueVerifier where T : struct {

    /// <summary>
    /// Constructs a new RangeVerifier and attaches to the given <see cref="RangeVerifierArgs"/> instance.
    /// </summary>
    /// <param name="args">The RangeVerifierArgs that the verifier will use as its primary configuration information resource.</param>
    public RangeVerifier(RangeVerifierArgs<T> args) : base(args) {
    }

    /// <summary>
    /// Constructs a new RangeVerifier from the specified inputs. 
    /// </summary>
    /// <param name="applicableType">The type of object from which to obtain the property value.</param>
    /// <param name="propertyName">The name of the property that is the target of this verifier. This can be null, 
    /// indicating that the value to be tested is the proposed value.</param>
    /// <param name="isRequired">Whether a value is required.</param>
    /// <param name="minValue">The minimum value in the range.</param>
    /// <param name="includeMinEndpoint">Whether a value that is equal to the minimum value is considered to be valid or not.</param>
    /// <param name="maxValue">The maximm value in the range.</param>
    /// <param name="includeMaxEndpoint">Whether a value that is equal to the maximum value is considered to be valid or not.</param>
    public RangeVerifier(Type applicableType, string propertyName, bool isRequired, T? minValue, bool includeMinEndpoint, T? maxValue, bool includeMaxEndpoint)
      : base(new RangeVerifierArgs<T>(applicableType, propertyName, isRequired, null, minValue, includeMinEndpoint, maxValue, includeMaxEndpoint)) {
    }

    /// <summary>
    /// This method is called when the <see cref="Verifier" /> is attached to a VerifierEngine. At this point the verifier's VerifierEngine has already been set.
    /// This method is never called more than once.
    /// </summary>
    protected override void OnVerifierEngineAttach() {
      // Builds the default message from whichever bounds are set; with neither bound set, the
      // defaults are left unchanged.
      string lo = null, hi = null, res;
      if (MinValue.HasValue) {
        lo = IncludeMinEndpoint ? MinValueResource : MinValueExclusiveResource;
        // Format argument 0 is the display name and argument 1 is the bound. Example: a minimum of
        // 5 on "Qty" fills the min-value resource with "Qty" and 5.
        lo = string.Format(lo, DisplayName, MinValue.Value);
      }
      if (MaxValue.HasValue) {
        hi = IncludeMaxEndpoint ? MaxValueResource : MaxValueExclusiveResource;
        hi = string.Format(hi, DisplayName, MinValue, MaxValue.Value);
      }
      if (hi != null && lo != null) {
        var and = VerifierErrorMessageManager.VerifierAnd;
        // With both bounds set, the two clauses are joined through the VerifierAnd resource, which
        // receives them as arguments 0 and 1.
        res = string.Format(and, lo, hi);
        ErrorMessageInfo.UpdateDefaults(res, DisplayName, MinValue.Value, MaxValue.Value);
      } else {
        if (lo != null) {
          ErrorMessageInfo.UpdateDefaults(lo, DisplayName, MinValue.Value);
        } else if (hi != null) {
          ErrorMessageInfo.UpdateDefaults(hi, DisplayName, MaxValue.Value);
        }
      }
    }

    /// <summary>
    /// The minimum value required on the current range.
    /// </summary>
    public T? MinValue {
      get { return TypedVerifierArgs.MinValue; }
      set { TypedVerifierArgs.MinValue = value; }
    }

    /// <summary>
    /// The maximum value required on the current range.
    /// </summary>
    public T? MaxValue {
      get { return TypedVerifierArgs.MaxValue; }
      set { TypedVerifierArgs.MaxValue = value; }
    }

    /// <summary>
    /// Specifies whether a value that is equal to the MinValue is considered to be valid.
    /// </summary>
    public bool IncludeMinEndpoint {
      get { return TypedVerifierArgs.IncludeMinEndpoint; }
      set { TypedVerifierArgs.IncludeMinEndpoint = value; }
    }

    /// <summary>
    /// Specifies whether a value that is equal to the MaxValue is considered to be valid.
    /// </summary>
    public bool IncludeMaxEndpoint {
      get { return TypedVerifierArgs.IncludeMaxEndpoint; }
      set { TypedVerifierArgs.IncludeMaxEndpoint = value; }
    }

    /// <summary>
    /// Returns the resource label for min value error message.
    /// </summary>
    protected virtual string MinValueResource {
      get { return VerifierErrorMessageManager.VerifierMinValue; }
    }
		
		/// <summary>
    /// Returns the resource label for max value error message.
    /// </summary>
    protected virtual string MaxValueResource {
      get { return VerifierErrorMessageManager.VerifierMaxValue; }
    }

    /// <summary>
    /// Returns the resource label for exclusive min value error message.
    /// </summary>
    protected virtual string MinValueExclusiveResource {
      get { return VerifierErrorMessageManager.VerifierMinValueExclusive; }
    }

    /// <summary>
    /// Returns the resource label for exclusive max value error message.
    /// </summary>
    protected virtual string MaxValueExclusiveResource {
      get { return VerifierErrorMessageManager.VerifierMaxValueExclusive; }
    }

    /// <summary> Checks the condition and returns a VerifierResult.</summary>
    /// <param name="itemToVerify">The target of the verification process.</param>
    /// <param name="valueToVerify">The value of the property that is being verified.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>A VerifierResult.</returns>
    protected override VerifierResult VerifyValue(object itemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      // A null value passes; whether a value is required is decided in Verify, so no
      // conversion or range check applies to it here.
      if (valueToVerify == null) return new VerifierResult(true);
      VerifierResult result;
      // The value is converted using the current thread culture, so string inputs parse according
      // to the user's locale; a value that cannot be converted throws, and Execute wraps the
      // exception.
      var val = (T)Convert.ChangeType(valueToVerify, typeof(T), Thread.CurrentThread.CurrentCulture);
      bool passed = true;
      if (MinValue.HasValue) {
        if (IncludeMinEndpoint) {
          // Inclusive minimum: val >= min. Example: min 5 accepts 5, but with the exclusive
          // setting 5 fails and only 6 and above pass.
          passed = Comparer<T>.Default.Compare(val, MinValue.Value) >= 0;
        } else {
          passed = Comparer<T>.Default.Compare(val, MinValue.Value) > 0;
        }
      }
      if (passed) {
        // The maximum is checked only if the minimum passed, so the first failing bound decides
        // the result.
        if (MaxValue.HasValue) {
          if (IncludeMaxEndpoint) {
            passed = Comparer<T>.Default.Compare(val, MaxValue.Value) <= 0;
          } else {
            passed = Comparer<T>.Default.Compare(val, MaxValue.Value) < 0;
          }
        }
      }

      if (passed) {
        result = new VerifierResult(VerifierResultCode.Ok);
      } else {
        // No message is set here; the result relies on the message info prepared in
        // OnVerifierEngineAttach.
        result = new VerifierResult(VerifierResultCode.Error);
      }
      return result;
    }

    /// <summary> Returns the RangeVerifierArgs object for this RangeVerifier.</summary> 
    public RangeVerifierArgs<T> TypedVerifierArgs {
      get {
        return (RangeVerifierArgs<T>)VerifierArgs;
      }
    }
  }

  /// <summary>
  /// A Verifier that validates whether a property value falls within a specified range.  This verifier requires that the propert value
  /// implement the IComparable interface.
  /// </summary>
  public class DateTimeRangeVerifier : RangeVerifier<DateTime> {

    /// <summary>
    /// Constructs a new RangeVerifier and attaches to the given <see cref="RangeVerifierArgs"/> instance.
    /// </summary>
    /// <param name="args">The RangeVerifierArgs that the verifier will use as its primary configuration information resource.</param>
    public DateTimeRangeVerifier(RangeVerifierArgs<DateTime> args) : base(args) {
    }

    /// <summary>
    /// Constructs a new RangeVerifier from the specified inputs. This version always sets IncludeMinEndpoint and IncludeMaxEndpoint to true;
    /// </summary>
    /// <param name="applicableType">The type of object from which to obtain the property value.</param>
    /// <param name="propertyName">The name of the property that is the target of this verifier. This can be null, 
    /// indicating that the value to be tested is the proposed value.</param>
    /// <param name="isRequired">Whether a value is required.</param>
    /// <param name="minValue">The minimum value in the range.</param>
    /// <param name="maxValue">The maximm value in the range.</param>
    public DateTimeRangeVerifier(Type applicableType, string propertyName, bool isRequired, DateTime? minValue, DateTime? maxValue)
      : base(applicableType, propertyName, isRequired, minValue, true, maxValue, true) { }

    /// <summary>
    /// Constructs a new RangeVerifier from the specified inputs.
    /// </summary>
    /// <param name="applicableType">The type of object from which to obtain the property value.</param>
    /// <param name="propertyName">The name of the property that is the target of this verifier. This can be null, 
    /// indicating that the value to be tested is the proposed value.</param>
    /// <param name="isRequired">Whether a value is required.</param>
    /// <param name="minValue">The minimum value in the range.</param>
    /// <param name="includeMinEndpoint">Whether a value that is equal to the minimum value is considered to be valid or not.</param>
    /// <param name="maxValue">The maximm value in the range.</param>
    /// <param name="includeMaxEndpoint">Whether a value that is equal to the maximum value is considered to be valid or not.</param>
    public DateTimeRangeVerifier(Type applicableType, string propertyName, bool isRequired, DateTime? minValue, bool includeMinEndpoint, DateTime? maxValue, bool includeMaxEndpoint)
      : base(applicableType, propertyName, isRequired, minValue, includeMinEndpoint, maxValue, includeMaxEndpoint) {
    }

    /// <summary>
    /// Returns the resource label for min date. time error message.
    /// </summary>
    protected override string MinValueResource {
      get { return VerifierErrorMessageManager.VerifierMinDate; }
    }

    /// <summary>
    /// Returns the resource label for max date. time error message.
    /// </summary>
    protected override string MaxValueResource {
      get { return VerifierErrorMessageManager.VerifierMaxDate; }
    }

    /// <summary>
    /// Returns the resource label for exclusive min date time error message.
    /// </summary>
    protected override string MinValueExclusiveResource {
      get { return VerifierErrorMessageManager.VerifierMinDateExclusive; }
    }

    /// <summary>
    /// Returns the resource label for exclusive max date time error message.
    /// </summary>
    protected override string MaxValueExclusiveResource {
      get { return VerifierErrorMessageManager.VerifierMaxDateExclusive; }
    }


  }
}
