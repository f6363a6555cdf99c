using System;
using System.Diagnostics;

namespace FensaFen.Util {
  /// <summary>
  /// Writes trace messages to System.Diagnostics.Trace and to the local <see cref="TracePublisher"/>.
  /// </summary>
  public static class TraceFns {

    public static void WriteLine(object pValue) {
      var text = pValue == null ? String.Empty : pValue.ToString();
      Trace.WriteLine(text);
      TracePublisher.LocalInstance.Publish(new TraceMessage(text));
    }

    public static void Assert(bool pCondition) {
      Assert(pCondition, "Assertion failed");
    }

    public static void Assert(bool pCondition, string pMessage) {
      if (!pCondition) WriteLine(pMessage);
    }
  }

  /// <summary>
  /// One trace message, as handed from a <see cref="ITracePublisher"/> to its subscribers.
  /// </summary>
  [Serializable]
  public class TraceMessage {
    public TraceMessage(string pMessage) : this(null, pMessage, false) { }

    /// <summary>A message raised at the given frame; <paramref name="pIsPublished"/> marks one that came through a publisher.</summary>
    public TraceMessage(StackFrame pStackFrame, string pMessage, bool pIsPublished) {
      Message = pMessage;
      IsPublished = pIsPublished;
      if (pStackFrame != null && pStackFrame.GetMethod() != null) {
        Source = pStackFrame.GetMethod().DeclaringType + "." + pStackFrame.GetMethod().Name;
      }
      Timestamp = DateTime.Now;
      ProcessName = SafeProcessName();
    }
    public string Message { get; private set; }
    public DateTime Timestamp { get; private set; }
    public string ProcessName { get; private set; }
    public string Source { get; private set; }
    public bool IsPublished { get; private set; }
    public override string ToString() { return Message; }

    private static string SafeProcessName() {
      try { return Process.GetCurrentProcess().ProcessName; } catch { return String.Empty; }
    }
  }
}
