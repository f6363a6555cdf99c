using System;

namespace FensaFen.Util {
  /// <summary>
  /// A utility to make events firing easier: the classic callers' name for FensaFen.Core's
  /// EventsHelper, which does the work.
  /// </summary>
  public static class EventsHelper {
    /// <summary>
    /// Fires the event handler synchronously; a handler that throws does not stop the others.
    /// </summary>
    public static void Fire(Delegate pDelegate, params object[] pArgs) {
      FensaFen.Core.EventsHelper.Fire(pDelegate, pArgs);
    }
  }
}
