using System;

namespace FensaFen.Core
{
  /// <summary>
  /// Attribute. The Guid used to encrypt each License (Right). 
  /// <strong>Used only internally</strong> by the FensaFen Entity Model Assembly Generator
  /// to produce entity models that are customized for the current user's entitlement (right).
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
  public sealed class FensaFenGuidAttribute : Attribute
  {
    public static string IgnoreTemplateVersion = "ignoreVersion";
    public static string CurrentTemplateVersion = "2.1.4";

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="guid">As a string.</param>
    public FensaFenGuidAttribute(string guid)
    {
      // "0.0.0" matches neither CurrentTemplateVersion nor IgnoreTemplateVersion as set here, so
      // CheckTemplateVersion returns false for this constructor.
      Guid = new Guid(guid);
      TemplateVersion = "0.0.0";
    }
    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="guid">As a string.</param>
    /// <param name="templateVersion">DevForce version that codegenned the model assembly.</param>
    public FensaFenGuidAttribute(string guid, string templateVersion )
    {
      Guid = new Guid(guid);
      TemplateVersion = templateVersion;
    }

    /// <summary>
    /// same as the traditional DevForce encryption guid.
    /// </summary>
    public Guid Guid { get; private set; }

    /// <summary>
    /// template version.  Used to ensure that it is compatible with current DevForce template version
    /// </summary>
    public string TemplateVersion { get; private set; }

    /// <summary>
    /// Uses exact, case-sensitive comparison. Null or empty fails, and IgnoreTemplateVersion
    /// accepts any template.
    /// </summary>
    public bool CheckTemplateVersion()
    {
      if (String.IsNullOrEmpty(TemplateVersion)) return false;
      if (CurrentTemplateVersion.Equals(TemplateVersion)) return true;
      if (IgnoreTemplateVersion.Equals(TemplateVersion)) return true;
      return false;
    }
  }
}
