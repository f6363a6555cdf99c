using System;
using System.ComponentModel.Composition;
using FensaFen.Core;
using FensaFen.Util;

namespace FensaFen.Validation {
  /// <summary>
  /// Provides validation of type <see cref="System.Int64"/> values
  /// according to standard inclusive range parameters.
  /// </summary>
  public class Int64RangeVerifier : RangeVerifier<Int64> {

    /// <summary>
    /// Constructs an instance of type <see cref="System.Int64" />
    /// </summary>
    public Int64RangeVerifier(Type applicableType, string propertyName, bool isRequired, Int64? minValue, bool includeMinEndpoint,
      Int64? maxValue, bool includeMaxEndpoint) :
      base(applicableType, propertyName, isRequired, minValue, includeMinEndpoint, maxValue, includeMaxEndpoint) {
    }

    /// <summary>
    /// Constructs an instance of type <see cref="System.Int64" />
    /// using an instance of <see cref="RangeVerifierArgs{T}" />.
    /// </summary>
    /// <param name="args"></param>
    public Int64RangeVerifier(RangeVerifierArgs<Int64> args)
      : base(args) {
    }

  }




  /// <summary>
  /// Declares an Int64 range check. Unset bounds read back as Int64.MinValue and Int64.MaxValue.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class
    | AttributeTargets.Field
    | AttributeTargets.Property, Inherited = false)]      
  public class Int64RangeVerifierAttribute : RangeVerifierAttribute {

    /// <summary>
    /// Parameterless, so the bounds can be set as named attribute properties.
    /// </summary>
    public Int64RangeVerifierAttribute()
      : base() {
    }

    /// <summary>
    /// Provides a declarative manner to build an instance of type 
    /// <see cref="FensaFen.Validation.Int64RangeVerifier"/>.
    /// </summary>
    /// <param name="applicableType"></param>
    /// <param name="propertyName"></param>
    /// <returns>Verifier instance</returns>
    protected override Verifier BuildVerifierCore(Type applicableType, string propertyName) {
      // The shared generic builder creates the Int64RangeVerifier from this attribute's settings.
      return this.BuildVerifierCore<Int64RangeVerifier, Int64>
        (applicableType, propertyName); 
    }

    /// <summary>
    /// Integer value representing the minimum value allowed for the entity.
    /// </summary>
    public new Int64 MinValue {
      // An unset minimum reads as Int64.MinValue, while MinValueCore remains null.
      get { return ((Int64?)MinValueCore ?? Int64.MinValue); }
      set { MinValueCore = value; }
    }

    /// <summary>
    /// Integer value representing the maximum value allowed for the entity.
    /// </summary>
    public new Int64 MaxValue {
      // An unset maximum reads as Int64.MaxValue, while MaxValueCore remains null.
      get { return ((Int64?)MaxValueCore ?? Int64.MaxValue); }
      set { MaxValueCore = value; }
    }

  }
}
