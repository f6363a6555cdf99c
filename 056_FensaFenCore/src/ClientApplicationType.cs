using System;

namespace FensaFen.Core {
  /// <summary>
  /// Optionally specified during ApplicationInfo construction to enable licensing.
  /// </summary>
  [Flags]
  public enum ClientApplicationType:int{
    /// <summary>Rely on App.net license (App.config setting is appSettings[SLAppFlags] or appSettings[WCAppFlags])</summary>
    UseLicense=0,
    /// <summary>The current assembly is a Windows Client application</summary>
    WinClient=1,
    /// <summary>The current assembly is a Silverlight application</summary>
    Silverlight=2,
    /// <summary>The current assembly is both WinClient and Silverlight (Universal)</summary>
    Both=3,
  }
}
