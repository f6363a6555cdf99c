using System;

namespace FensaFen.Core {

  /// <summary>
  /// Attribute used to hold an encryption Guid.  This guid will be used as the random component of an encrypted
  /// license key contained within an FensaFenLicenseAttribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class FensaFenGuidAttribute : Attribute {

    /// <summary>
    /// When specified as the TemplateVersion in the constructor, bypasses checks on the template version.
    /// </summary>
    public static string IgnoreTemplateVersion = "ignoreVersion";
   
    /// <summary>
    /// Represents the current template version.
    /// </summary>
    public static string CurrentTemplateVersion = "2.0.7";


    /// <summary>
    /// Constructor.
    /// NOTE: TemplateVersion auto-sets to 0.0.0.  No templates will have this version number and this version should cause 
    /// the check to fail. OTOH if TemplateVersion is not set in the attribute, 
    /// it probably means that the model was generated with an old template anyway.
    /// </summary>
    /// <param name="guid">Guid to associate with this attribute.</param>
    public FensaFenGuidAttribute(string guid) {
      // Guid(string) throws when the text is not a Guid.
      Guid = new Guid(guid);
      TemplateVersion = "0.0.0";
    }

    /// <summary>
    /// Alternative constructor that also sets the template version.
    /// </summary>
    /// <param name="guid">Guid to associate with this attribute.</param>
    /// <param name="templateVersion">Template version to be associated with this attribute.</param>
    public FensaFenGuidAttribute(string guid, string templateVersion) {
      Guid = new Guid(guid);
      TemplateVersion = templateVersion;
    }

    /// <summary>
    /// The Guid associated with this attribute.
    /// </summary>
    public Guid Guid { get; private set; }

    /// <summary>
    /// The template version associated with this attribute.
    /// </summary>
    public string TemplateVersion { get; private set; }

    /// <summary>
    /// Checks to see if this attribute's template version matches the current template version.
    /// </summary>
    /// <returns>True if the attribute's template version matches the current template version.</returns>
    public bool CheckTemplateVersion() {
      // The comparison is ordinal and case-sensitive, and a null or empty version always fails.
      if (string.IsNullOrEmpty(TemplateVersion)) return false;
      if (CurrentTemplateVersion.Equals(TemplateVersion)) return true;
      if (IgnoreTemplateVersion.Equals(TemplateVersion)) return true;
      return false;
    }
  }
}
