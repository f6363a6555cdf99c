using FensaFen.Core;
using System.Collections.Generic;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Specifies how to handle the mismatches/issues in mapping. Mismatches/issues in model mapping may occur because 
  /// properties between Conceptual and Storage structural layer are not sych, or there may be inconsistencies in the 
  /// mapping of Conceptual and Store structures to Client models.
  /// </summary>
  public class HandleMappingIssuesMode : EnumClass {
    /// <summary>
    /// Fix model mapping mismatches
    /// </summary>
    public static HandleMappingIssuesMode Fix = new HandleMappingIssuesMode("Fix", "Fix model mapping mismatches");
    /// <summary>
    /// Warn about model mapping issues
    /// </summary>
    public static HandleMappingIssuesMode Warn = new HandleMappingIssuesMode("Warn", "Warn about model mapping issues");
    /// <summary>
    /// Do Nothing
    /// </summary>
    public static HandleMappingIssuesMode Skip = new HandleMappingIssuesMode("Skip", "Do Nothing");
    /// <summary>
    /// Default value for HandleMappingIssuesMode. The default is <see cref="Fix"/>.
    /// </summary>
    public static HandleMappingIssuesMode Default = Fix;

    /// <summary>
    /// Initial property value name for all new models.
    /// </summary>
    public const string DefaultValueName = "Fix";

    /// <summary>
    /// Returns the inclusive collection of HandleMappingIssuesMode instances. 
    /// </summary>
    /// <returns>The HandleMappingIssuesMode instances.</returns>
    public static IEnumerable<HandleMappingIssuesMode> GetInstances() {
      // Collects the instances through EnumClass. Default is only another reference to Fix, not a
      // separate value, and DefaultValueName must stay equal to Fix's name.
      return EnumClass.GetInstances<HandleMappingIssuesMode>();
    }

    /// <summary>
    /// Private constructor to guarantee that HandleMappingIssuesMode can be created only one of the three ways.
    /// </summary>
    /// <param name="name">Name of the class</param>
    protected HandleMappingIssuesMode(string name)
      : base(name, name) {
    }

    /// <summary>
    /// Private constructor to guarantee that HandleMappingIssuesMode can be created only one of the three ways.
    /// </summary>
    /// <param name="name">Name of the class</param>
    /// <param name="description">Description of the class.</param>
    protected HandleMappingIssuesMode(string name, string description)
      : base(name, description) {
    }
  }
}
