using System;

namespace System.ComponentModel.DataAnnotations {
  /// <summary>
  /// Attribute class used to specify the maximum length of a property value.
  /// </summary>
  public class MaxLengthAttribute : ValidationAttribute {
    /// <summary>
    /// Initializes a new instance of the MaxLengthAttribute class.
    /// </summary>
    public MaxLengthAttribute() {
      // With no argument, the maximum becomes int.MaxValue, which in effect sets no upper bound.
      Length = int.MaxValue;
    }

    /// <summary>
    /// Initializes a new instance of the MaxLengthAttribute class.
    /// </summary>
    /// <param name="length">The maximum length.</param>
    public MaxLengthAttribute(int length) {
      // Negative or zero lengths are accepted without a range check.
      Length = length;
    }

    /// <summary>
    /// Gets the length specified in MaxLengthAttribute.
    /// </summary>
    public int Length { get; internal set; }
  }
}
