using System;

namespace FensaFen.Persistence {
  /// <summary>
  /// The result of the deprecated <see cref="Entity.Validate()"/>.
  /// </summary>
  [Obsolete("ValidationResult is deprecated in order to minimize confusion with a class by the same name in .NET 3.0 WPF")]
  [Serializable]
  public class ValidationResult {
    /// <summary>A successful validation.</summary>
    public static readonly ValidationResult Ok = new ValidationResult();
  }
}
