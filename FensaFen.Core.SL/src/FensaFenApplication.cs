using FensaFen.Core;
using System;

namespace FensaFen.Core {
  /// <summary>
  /// Provides various global methods and properties applicable to either the Silverlight client application or to the Server application.
  /// </summary>
  public static class FensaFenApplication {

    /// <summary>
    /// Indicates whether the current code is executing on the server
    /// </summary>
    [ThreadStatic]
    private static Boolean? __isExecutingOnServer;

    /// <summary>
    /// Indicates whether the current code is executing on the server
    /// </summary>
    public static Boolean IsExecutingOnServer {
      // The field is ThreadStatic, so each thread sees its own value, and a thread that never set
      // it reads null, reported as false.
      get { return __isExecutingOnServer == null ? false : __isExecutingOnServer == true; }
      // Setting the flag affects only the calling thread.
      internal set { __isExecutingOnServer = value; }
    }

  }

}
