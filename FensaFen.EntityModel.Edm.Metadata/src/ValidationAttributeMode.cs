using FensaFen.Core;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Specifies the way the class generate the validation attributes on the class properties. 
  /// </summary>
  public class ValidationAttributeMode : EnumClass {
    /// <summary>
    /// Only the .NET System.ComponentModel.DataAnnotations validation attributes are generated.
    /// </summary>
    public static ValidationAttributeMode DotNetValidation = new ValidationAttributeMode("DotNetValidation", ".NET Validation attributes");
    /// <summary>
    /// All validation attributes from the ValidationAttributes.tt will be generated.
    /// </summary>
    public static ValidationAttributeMode DevForceVerification = new ValidationAttributeMode("DevForceVerification", "DevForce Verification attributes");
    /// <summary>
    /// No validation attribute will be generated.
    /// </summary>
    public static ValidationAttributeMode None = new ValidationAttributeMode("None", "None");

    /// <summary>
    /// Default value for ValidationAttributeMode. The default is <see cref="DevForceVerification"/>.
    /// </summary>
    public static ValidationAttributeMode Default = DevForceVerification;

    /// <summary>
    /// Default value name for ValidationAttributeMode. The default is <see cref="DevForceVerification"/>.
    /// </summary>
    public const string DefaultValueName = "DevForceVerification";

    /// <summary>
    /// Returns the inclusive collection of ValidationAttributeMode instances. 
    /// </summary>
    /// <returns>The ValidationAttributeMode instances.</returns>
    public static IEnumerable<ValidationAttributeMode> GetInstances() {
      // Returns the instances collected by EnumClass. Default is the same object as
      // DevForceVerification, not a fourth value.
      return EnumClass.GetInstances<ValidationAttributeMode>();
    }

    /// <summary>
    /// Private constructor to guarantee that ValidationAttributeMode can be created only one of the three ways.
    /// </summary>
    /// <param name="name">Name of the class</param>
    protected ValidationAttributeMode(string name)
      : base(name, name) {
    }
    /// <summary>
    /// Private constructor to guarantee that ValidationAttributeMode can be created only one of the three ways.
    /// </summary>
    /// <param name="name">Name of the class</param>
    /// <param name="description">Description of the class.</param>
    protected ValidationAttributeMode(string name, string description)
      : base(name, description) {
    }
  }
}
