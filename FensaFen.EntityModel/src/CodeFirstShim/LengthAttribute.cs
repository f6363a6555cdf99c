using System;
using System.ComponentModel.DataAnnotations;

namespace FensaFen.EntityModel.CodeFirstShim {

  /// <summary>
  /// Denotes a minimum array or string data length.
  /// </summary>
  public class MinLengthAttribute : ValidationAttribute {
    /// <summary>
    /// With no argument Length is Int32.MaxValue, not zero.
    /// </summary>
    public MinLengthAttribute() {
      Length = Int32.MaxValue;
    }

    /// <summary>
    /// Stores the length only; no validation override is shown here.
    /// </summary>
    public MinLengthAttribute(int length) {
      Length = length;
    }

    public int Length { get; internal set; }
  }

  /// <summary>
  /// Denotes a maximum array or string data length.
  /// </summary>
  public class MaxLengthAttribute : ValidationAttribute {
    /// <summary>
    /// With no argument Length is Int32.MaxValue, effectively no limit.
    /// </summary>
    public MaxLengthAttribute() {
      Length = Int32.MaxValue;
    }

    public MaxLengthAttribute(int length) {
      Length = length;
    }

    public int Length { get; internal set; }
  }
}
