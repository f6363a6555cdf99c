using System;

namespace FensaFen.Verification {
  /// <summary>
  /// This attribute is used to create and configure RegexVerifiers.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, Inherited = false)]
  public class RegexVerifierAttribute : PropertyValueVerifierAttribute {

    /// <summary>
    /// Initializes a new instance of the <see cref="RegexVerifierAttribute"/> class.
    /// </summary>
    /// <param name="pDisplayName">Name for the pattern.</param>
    /// <param name="pPattern">Regular expression used to evaluate a string value.</param>
    public RegexVerifierAttribute(string pDisplayName, string pPattern) {
      // The pattern is built once, when the attribute is constructed, and reused by each verifier
      // it builds.
      this.mNamedPattern = new NamedRegexPattern(pDisplayName, pPattern);
    }

    NamedRegexPattern mNamedPattern;

    /// <summary>
    /// Name/pattern combination.
    /// </summary>
    public NamedRegexPattern NamedPattern {
      get { return mNamedPattern; }
    }

    /// <summary>
    /// Constructs a new instance of a RegexVerifier using the parameters specified in the attribute.
    /// </summary>
    /// <param name="pType">Type used for evaluating the verifier.</param>
    /// <param name="pPropertyName">Name of the property being verified.</param>
    /// <returns>Verifier based on the attribute's configuration.</returns>
    protected override Verifier BuildVerifierCore(Type pType, string pPropertyName) {
      // The display name is not passed, so the verifier's args carry a null display name.
      return new RegexVerifier(pType, pPropertyName, this.IsRequired, mNamedPattern);
    }
  }
}
