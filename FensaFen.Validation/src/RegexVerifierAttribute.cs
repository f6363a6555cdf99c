using System;
using System.ComponentModel;
using FensaFen.Core;
using System.Text.RegularExpressions;

namespace FensaFen.Validation
{
  /// <summary>
  /// Attribute for <see cref="RegexVerifier"/>.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class 
    | AttributeTargets.Field
    | AttributeTargets.Property, Inherited = false)]       
  public class RegexVerifierAttribute : PropertyValueVerifierAttribute {

    /// <summary>
    /// Built once in the constructor and shared by every verifier this attribute creates.
    /// </summary>
    NamedRegexPattern _namedPattern;

    /// <summary>
    /// Constructs an instance of this type using the parameters supplied.
    /// </summary>
    /// <param name="displayName"></param>
    /// <param name="pPattern"></param>
    public RegexVerifierAttribute(string displayName, string pPattern) {
      
        // The pattern is compiled when the attribute is constructed, so a bad pattern throws when
        // the attribute is read.
        _namedPattern = new NamedRegexPattern(displayName, pPattern);

      }

    protected override Verifier BuildVerifierCore(Type pType, string propertyName) {

      // Required, display name and empty string handling come from the base attribute properties.
      return new RegexVerifier(new RegexVerifierArgs (pType, propertyName, IsRequired, DisplayName, _namedPattern, 
        GetShouldTreatEmptyStringAsNull()));
    }

    /// <summary>
    /// Regex regular expression
    /// </summary>
    public NamedRegexPattern NamedPattern {
      get {  return _namedPattern;        }
    }
  }
}
