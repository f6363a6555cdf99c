namespace FensaFen.DevTools.Orm
{
  using FensaFen.DevTools.DTE;

  using FensaFen.DevTools.Orm.Properties;
  /// <summary>
  /// Static settings class for referencing the application settings.
  /// </summary>
  public static class OrmSettings
  {
    // Orm Settings
    /// <summary>
    /// Applicatoin settings key for whether tables should be updated.
    /// </summary>
    public const string OrmUpdateTableSchemasKey = "OrmUpdateTableSchemas";
    /// <summary>
    /// Application settings key for whether table relations should be updated.
    /// </summary>
    public const string OrmUpdateTableRelationsKey = "OrmUpdateTableRelations";

    /// <summary>
    /// Gets or sets the default connection string.
    /// </summary>
    public static string DefaultConnectionString
    {
      get { return Settings.Default.DefaultDatabaseConnection; }
      // Every assignment writes settings to disk at once.
      set { Settings.Default.DefaultDatabaseConnection = value; Settings.Default.Save(); }
    }

    /// <summary>
    /// Gets or sets the default connection type (data source type).
    /// </summary>
    public static DataSourceType DefaultConnectionType
    {
      // The stored int is cast without checking, so an id with no matching member yields an
      // undefined enum value rather than an error.
      get { return (DataSourceType)Settings.Default.DefaultConnectionTypeId; }
      set { Settings.Default.DefaultConnectionTypeId = (int)value; Settings.Default.Save(); }
    }

    /// <summary>
    /// Gets or sets whether the helper class should be generated.
    /// </summary>
    public static bool ShouldGenerateAppHelper
    {
      get { return Settings.Default.ShouldGenerateAppHelper; }
      set { Settings.Default.ShouldGenerateAppHelper = value; Settings.Default.Save(); }
    }

    /// <summary>
    /// The default dotnet languages used when adding a new class file.
    /// If the DotNetLanguage.None is used then the default language of Csharp is used
    /// </summary>
    public static DotNetLanguage DefaultDotNetLanguage
    {
      get { return DotNetLanguage.GetById(Settings.Default.DefaultDotNetLanguageId); }
      set
      {
        // None was chosen - replace with default
        if (value == null || value == DotNetLanguage.None)
        {
          Settings.Default.DefaultDotNetLanguageId = DotNetLanguage.Default.Id;
        }
        else
        {
          Settings.Default.DefaultDotNetLanguageId = value.Id;
        }

        // Saved after either branch, so every assignment persists.
        Settings.Default.Save();
      }
    }
  }
}
