using System.Configuration;

namespace FensaFen.VisualStudio.TemplateWizards.Properties {
  /// <summary>
  /// Application settings of the template wizards.
  /// </summary>
  internal sealed class Settings : ApplicationSettingsBase {

    private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

    public static Settings Default {
      get { return defaultInstance; }
    }

    /// <summary>
    /// The Silverlight SDK version used when none is found installed.
    /// </summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("5.0")]
    public string DefaultSdkVersion {
      get { return (string)this["DefaultSdkVersion"]; }
    }
  }
}
