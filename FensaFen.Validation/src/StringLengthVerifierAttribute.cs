/*
 * Builds a StringLengthVerifier from attribute settings.
 */
using System;

namespace FensaFen.Validation {
  [AttributeUsage(AttributeTargets.Class
    | AttributeTargets.Field
    | AttributeTargets.Property, Inherited = false)]    
  public class StringLengthVerifierAttribute : Int32RangeVerifierAttribute {

    public StringLengthVerifierAttribute()
      : base() {
    }

    protected override Verifier BuildVerifierCore(Type type, string propertyName) {

      // Reads MinValueCore and MaxValueCore rather than MinValue and MaxValue, whose getters turn
      // an unset bound into Int32.MinValue or Int32.MaxValue, so an unset bound stays null here.
      return new StringLengthVerifier(
        new StringLengthVerifierArgs
          (type, propertyName, IsRequired, DisplayName, (int?) MinValueCore, (int?)MaxValueCore, 
            GetShouldTreatEmptyStringAsNull()));
    }

  }
}
