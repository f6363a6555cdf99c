using System;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Util;

namespace FensaFen.Validation {
  /// <summary>
  /// Parameter class for the <see cref="StringLengthVerifier"/>.
  /// </summary>
  [DataContract]      
  public class StringLengthVerifierArgs : RangeVerifierArgs<int>
  {

    /// <summary>
    /// Constructor accepting arguments related to string lengths.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="propertyName"></param>
    /// <param name="isRequired"></param>
    /// <param name="displayName"></param>
    /// <param name="minLength"></param>
    /// <param name="maxLength"></param>
    /// <param name="shouldTreatEmptyStringAsNull"></param>
    public StringLengthVerifierArgs(Type type, string propertyName, bool isRequired,
       string displayName, int? minLength, int? maxLength,      
      bool? shouldTreatEmptyStringAsNull = default(bool?))
      : base(type, propertyName, isRequired, displayName, minLength, true, maxLength, true, 
        shouldTreatEmptyStringAsNull) {
    }

    /// <summary>
    /// Copy constructor, which keeps the bounds and inclusive flags of the source.
    /// </summary>
    public StringLengthVerifierArgs(StringLengthVerifierArgs args) : base(args) {
    }
  }
}
