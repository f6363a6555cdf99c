namespace FensaFen.Validation 
{
  using System;

  /// <summary>
  /// Attribute allowing you to change the value returned by verifier setters
  /// at the property level.
  /// </summary>
  /// <remarks>
  /// If not specified the will return the value defined by <see cref="FensaFen.Validation.Verifier.VerifierOptions"/> of the verifier.
  /// </remarks>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class VerifierSetterOptionsAttribute : System.Attribute {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="options"><see cref="VerifierSetterOptions"/></param>
    public VerifierSetterOptionsAttribute(VerifierSetterOptions options) {
      // This overrides the verifier's own setter options for the decorated property only.
      this.Options = options;
    }

    /// <summary>
    /// The <see cref="VerifierSetterOptions"/> used.
    /// </summary>
    public VerifierSetterOptions Options { get; set; }
  }

}
