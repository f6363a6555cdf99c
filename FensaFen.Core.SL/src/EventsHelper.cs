using System;
using System.Diagnostics.CodeAnalysis;

namespace FensaFen.Core {
  /// <summary>
  /// A utility to make events firing easier
  /// </summary>
  public static class EventsHelper {
    /// <summary>
    /// Fires the event handler synchronously.
    /// </summary>
    /// <param name="del">The event handler to fire.</param>
    /// <param name="args">The args, to be supplied to the event handler.</param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "General caught on purpose so as not to kill the program.")]
    public static void Fire(Delegate del, params object[] args) {
      // A null delegate (no subscribers) is a no-op.
      if (del == null) return;
      var invocationList = del.GetInvocationList();
      // Each handler is invoked separately, so one that throws does not stop the rest; its
      // exception is discarded.
      foreach (var invocation in invocationList) {
        try {
          invocation.DynamicInvoke(args);
        } catch {
        }
      }
    }

    private delegate void AsyncFire(Delegate del, params object[] args);

    /// <summary>
    /// Fires the event handler asynchronously.
    /// </summary>
    /// <param name="del">The event handler to fire</param>
    /// <param name="args">The args, to be supplied to the event handler.</param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "General caught on purpose so as not to kill the program.")]
    public static void FireAsync(Delegate del, params object[] args) {
      if (del == null) return;
      var invocationList = del.GetInvocationList();
      foreach (var invocation in invocationList) {
        // Just invoking the first few times died with a DynamicInvoke exception.
        // See https://connect.microsoft.com/VisualStudio/feedback/details/507451/calling-delegate-beginnvoke-with-dynamic-invoke
        AsyncFire async = InvokeDelegate;
        // BeginInvoke runs the wrapper on the thread pool. No callback is passed and EndInvoke is
        // not called, so a handler's result or exception never reaches the caller.
        async.BeginInvoke(invocation, args, null, null);
      }
    }

    private static void InvokeDelegate(Delegate del, params object[] args) {
      del.DynamicInvoke(args);
    }
  }
}
