using System;

namespace System.ComponentModel.DataAnnotations {
  /// <summary>
  /// Attribute class used to specify the minimum length of a property value.
  /// </summary>
  public class MinLengthAttribute : ValidationAttribute {
    /// <summary>
    /// Initializes a new instance of the MinLengthAttribute class.
    /// </summary>
    public MinLengthAttribute() {
      // With no argument, the minimum becomes int.MaxValue. Any value checked against it would
      // have to be that long.
      Length = int.MaxValue;
    }

    /// <summary>
    /// Initializes a new instance of the MinLengthAttribute class.
    /// </summary>
    /// <param name="length">The minimum length.</param>
    public MinLengthAttribute(int length) {
      // Negative or zero lengths are accepted without a range check.
      Length = length;
    }

    /// <summary>
    /// Gets the length specified in MinLengthAttribute.
    /// </summary>
    public int Length { get; internal set; }
  }
}
