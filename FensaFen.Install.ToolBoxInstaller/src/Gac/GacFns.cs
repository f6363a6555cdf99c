using System;

namespace FensaFen.DevTools.Gac {
  /// <summary>
  /// Global assembly cache and toolbox folder helpers of the dev tools.
  /// </summary>
  public static class GacFns {

    /// <summary>
    /// The current user's folder under which toolbox assemblies are installed.
    /// </summary>
    public static string CurrentUserToolboxInstallPath {
      get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
    }
  }
}
