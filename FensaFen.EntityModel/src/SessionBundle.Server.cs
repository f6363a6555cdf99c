using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The server-side state of a session: the bundle of the request a server thread is working
  /// on, and the server's own information for that session (its persistent connections).
  /// Neither travels with the bundle.
  /// </summary>
  public partial class SessionBundle {

    [ThreadStatic]
    private static SessionBundle __currentSessionBundle;

    /// <summary>
    /// The bundle of the session the current server thread works for; set by the entity server
    /// when it validates a request.
    /// </summary>
    public static SessionBundle CurrentSessionBundle {
      get { return __currentSessionBundle; }
      set { __currentSessionBundle = value; }
    }

    /// <summary>
    /// Server-side information kept for this session (a ServerSessionInfo of
    /// FensaFen.EntityModel.Edm, created on first use).
    /// </summary>
    public object ServerSessionInfo { get; set; }
  }
}
