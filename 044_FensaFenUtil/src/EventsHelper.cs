using System;

namespace FensaFen.Util {
  /// <summary>
  /// A utility to make events firing easier.
  /// </summary>
  public static class EventsHelper {
    /// <summary>
    /// Fires the event handler synchronously; a handler that throws does not stop the others.
    /// </summary>
    public static void Fire(Delegate pDelegate, params object[] pArgs) {
      if (pDelegate == null) return;
      foreach (var invocation in pDelegate.GetInvocationList()) {
        try {
          invocation.DynamicInvoke(pArgs);
        } catch {
        }
      }
    }
  }
}
