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
    /// <summary>The current assembly is a Windows Store application</summary>
    WindowsStore=4,
    /// <summary>The current assembly is a Windows Phone application</summary>
    WindowsPhone=8,
    /// <summary>The current assembly uses the standard (portable) API</summary>
    Standard=16,
  }
}
