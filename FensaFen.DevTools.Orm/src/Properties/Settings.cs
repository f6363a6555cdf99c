namespace FensaFen.DevTools.Orm.Properties {
  /// <summary>
  /// User settings of the mapper (read and written through OrmSettings).
  /// </summary>
  internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

    private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

    public static Settings Default {
      get { return defaultInstance; }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    public string DefaultDatabaseConnection {
      get { return ((string)(this["DefaultDatabaseConnection"])); }
      set { this["DefaultDatabaseConnection"] = value; }
    }

    // 1 = DataSourceType.Database
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("1")]
    public int DefaultConnectionTypeId {
      get { return ((int)(this["DefaultConnectionTypeId"])); }
      set { this["DefaultConnectionTypeId"] = value; }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    public bool ShouldGenerateAppHelper {
      get { return ((bool)(this["ShouldGenerateAppHelper"])); }
      set { this["ShouldGenerateAppHelper"] = value; }
    }

    // 2 = DotNetLanguage.CSharp
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("2")]
    public int DefaultDotNetLanguageId {
      get { return ((int)(this["DefaultDotNetLanguageId"])); }
      set { this["DefaultDotNetLanguageId"] = value; }
    }
  }
}
