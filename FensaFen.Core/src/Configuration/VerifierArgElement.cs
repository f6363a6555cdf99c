using System.ComponentModel;
using System.Xml.Serialization;

namespace FensaFen.Core.Configuration {
  /// <summary>
  /// Configuration settings for a verifier argument.
  /// </summary>
  /// <remarks>
  /// This class is used internally to manage the Verifier configuration.
  /// </remarks>
  /// <seealso cref="FensaFen.Core.IVerifier"/>
  public class VerifierArgElement : INamedElement {
    /// <summary>
    /// Creates an instance of the <c>VerifierArgElement</c> class.
    /// </summary>
    public VerifierArgElement() {
    }

    /// <summary>
    /// The argument name.
    /// </summary>
    [Description("The argument name.")]
    [XmlAttribute("name")]
    public string Name { get; set; }

    /// <summary>
    /// The argument value.
    /// </summary>
    [Description("The argument value.")]
    [XmlAttribute("value")]
    public string Value { get; set; }

    /// <summary>
    /// Returns the string representation of this object.
    /// </summary>
    /// <returns>The string representation.</returns>
    public override string ToString() {
      // String concatenation turns null into empty text, e.g. Name "timeout" with Value null gives
      // "timeout = ".
      return Name + " = " + Value;
    }
  }
}
