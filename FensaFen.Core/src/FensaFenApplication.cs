using System;

namespace FensaFen.Core {
  /// <summary>
  /// Provide access to common settings from most any application
  /// </summary>
  public static class FensaFenApplication {
    /// <summary>
    /// Each thread has its own value; a thread that never sets it reads false.
    /// </summary>
    [ThreadStatic]
    static bool? __isExecutingOnServer;

    /// <summary>
    /// Is the current code executing on the FensaFen DevForce server?
    /// </summary>
    public static bool IsExecutingOnServer {
      get { return __isExecutingOnServer == null ? false : __isExecutingOnServer.Value; }
      internal set { __isExecutingOnServer = value; }
    }
  }
}
