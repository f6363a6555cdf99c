using System;
using System.ComponentModel.Composition;
using FensaFen.Core;
using FensaFen.Util;

namespace FensaFen.Validation {
  /// <summary>
  /// Provides validation of type <see cref="System.Int32"/> values
  /// according to standard inclusive range parameters.
  /// </summary>
  public class Int32RangeVerifier : RangeVerifier<Int32> {

    /// <summary>
    /// Constructs an instance of type <see cref="System.Int32"/> 
    /// </summary>
    /// <param name="applicableType">The <see cref="System.Type"/>
    /// to which the verifier applies.</param>
    /// <param name="propertyName">The name of the type instance property to which the verifier applies.</param>
    /// <param name="isRequired">Whether there must be a non-null value for the member of the specified type</param>
    /// <param name="minValue">Minimum inclusive value that the validator will allow.</param>
    /// <param name="maxValue">Maximum inclusive value that the validator will allow.</param>
    public Int32RangeVerifier(Type applicableType, string propertyName, bool isRequired, Int32? minValue, Int32? maxValue)
      : base(applicableType, propertyName, isRequired, minValue, true, maxValue, true) {
    }

    /// <summary>
    /// Constructs an instance of type <see cref="System.Int32" />
    /// </summary>
    /// <param name="applicableType">The applicable type.</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="isRequired">if set to <c>true</c> [is required].</param>
    /// <param name="minValue">The min value.</param>
    /// <param name="includeMinEndpoint">if set to <c>true</c> [include min endpoint].</param>
    /// <param name="maxValue">The max value.</param>
    /// <param name="includeMaxEndpoint">if set to <c>true</c> [include max endpoint].</param>
    public Int32RangeVerifier(Type applicableType, string propertyName, bool isRequired, Int32? minValue, bool includeMinEndpoint,
      Int32? maxValue, bool includeMaxEndpoint) :
      base(applicableType, propertyName, isRequired, minValue, includeMinEndpoint, maxValue, includeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs an instance of type <see cref="System.Int32" />
    /// using an instance of <see cref="RangeVerifierArgs{T}" />.
    /// </summary>
    /// <param name="args"></param>
    public Int32RangeVerifier(RangeVerifierArgs<Int32> args) 
      : base(args) {
    }

  }



  /// <summary>
  /// Declares an Int32 range check on a class, field or property. Unset bounds read back as
  /// Int32.MinValue and Int32.MaxValue.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class
    | AttributeTargets.Field
    | AttributeTargets.Property, Inherited = false)]
  public class Int32RangeVerifierAttribute : RangeVerifierAttribute {

    /// <summary>
    /// Parameterless, so the bounds can be set as named attribute properties.
    /// </summary>
    public Int32RangeVerifierAttribute()
      : base() {
    }

    /// <summary>
    /// Provides a declarative manner to build an instance of type <see cref="FensaFen.Validation.Int32RangeVerifier"/>.
    /// </summary>
    /// <param name="applicableType"></param>
    /// <param name="propertyName"></param>
    /// <returns>Verifier instance</returns>
    protected override Verifier BuildVerifierCore(Type applicableType, string propertyName) {
      // The shared generic builder creates the Int32RangeVerifier from this attribute's settings.
      return this.BuildVerifierCore<Int32RangeVerifier, Int32>
        (applicableType, propertyName); 
    }

    /// <summary>
    /// Integer value representing the minimum value allowed for the entity.
    /// </summary>
    public new Int32 MinValue {
      // An unset minimum reads as Int32.MinValue. The stored value stays null, so a builder
      // reading MinValueCore still sees no bound.
      get { return ((Int32?)MinValueCore ?? Int32.MinValue); }
      // Only assignments are stored. A bound that is never set stays null in MinValueCore.
      set { MinValueCore = value; }
    }

    /// <summary>
    /// Integer value representing the maximum value allowed for the entity.
    /// </summary>
    public new Int32 MaxValue {
      // An unset maximum reads as Int32.MaxValue, while MaxValueCore itself remains null.
      get { return ((Int32?) MaxValueCore ?? Int32.MaxValue); }
      set { MaxValueCore = value; }
    }

  }
}
