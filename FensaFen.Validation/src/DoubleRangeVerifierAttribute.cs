using System;

namespace FensaFen.Validation {
  /// <summary>
  /// This class "decorates" a .NET Property with a RangeVerifierAttribute.  The "hostType" of this property will
  /// be the ApplicableType of the generated verifier and the "propertyName" of this property will be the PropertyName.
  /// </summary>
  
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited=false)]
  public class DoubleRangeVerifierAttribute : RangeVerifierAttribute {

    public DoubleRangeVerifierAttribute() : base() { }

    /// <summary>
    /// Builds a DoubleRangeVerifier for the property the attribute decorates.
    /// </summary>
    protected override Verifier BuildVerifierCore(Type applicableType, string propertyName) {
      return BuildVerifierCore<DoubleRangeVerifier, double>(applicableType, propertyName);
    }

    public double MinValue {
      // An unset minimum reads as double.MinValue, so reading this property cannot show whether a
      // minimum was given.
      get { return (double) (MinValueCore ?? double.MinValue); }
      set { MinValueCore = value; }
    }

    public double MaxValue {
      // An unset maximum reads as double.MaxValue.
      get { return (double) (MaxValueCore ?? double.MaxValue); }
      set { MaxValueCore = value; }
    }
  }
}
