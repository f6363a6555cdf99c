using FensaFen.Core;
using System.Collections.Generic;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Holds the information about the DevForce EDM T4 templates that can be used by the code generation engine
  /// </summary>
  public class DevForceTemplate : EnumClass {

    /// <summary>
    /// Standard T4 template for .edmx code generation.
    /// </summary>
    public static DevForceTemplate Standard = new DevForceTemplate("Standard", "DomainModelTemplate");

    /// <summary>
    /// T4 template for Code First code generation.
    /// </summary>
    public static DevForceTemplate CodeFirst = new DevForceTemplate("CodeFirst", "DomainModelTemplateCodeFirst");

    /// <summary>
    /// Indicates template has not been selected to be used. Does not support code generation. Is not suppoted in the properties window.
    /// </summary>
    public static DevForceTemplate DoNotGenerate = new DevForceTemplate("DoNotGenerate", string.Empty);

    /// <summary>
    /// Used in .edmx scenario. Initial property value for all new .edmx files. Supports code generation. Is supported in the properties window.
    /// </summary>
    public static DevForceTemplate Default = Standard;

    /// <summary>
    /// Default value name for DevForceTemplate. The default is <see cref="Standard"/>.
    /// </summary>
    public const string DefaultValueName = "Standard";

    /// <summary>
    /// Returns the inclusive collection of template instances. 
    /// </summary>
    /// <returns>The template instances.</returns>
    public static IEnumerable<DevForceTemplate> GetInstances() {
      return EnumClass.GetInstances<DevForceTemplate>();
    }

    /// <summary>
    /// Protected constructor to guarantee that DevForceTemplate can be created only through its static instances.
    /// </summary>
    /// <param name="name">Name of the DevForce template.</param>
    /// <param name="templateName">Name of the T4 template.</param>
    protected DevForceTemplate(string name, string templateName)
      : base(name, name) {

      // DoNotGenerate is created with an empty TemplateName, so callers must not treat that value
      // as a template to run.
      TemplateName = templateName;
    }

    /// <summary>
    /// The setter is public, and the template instances are shared statics, so an assignment
    /// changes the value for every user of that instance. Default is the same object as Standard,
    /// so reference comparisons treat the two as equal.
    /// </summary>
    public string TemplateName { get; set; }
  }


}
