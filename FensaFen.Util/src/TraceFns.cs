using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace FensaFen.Util {
  /// <summary>
  /// Writes trace messages to System.Diagnostics.Trace and to the local <see cref="TracePublisher"/>.
  /// </summary>
  public static class TraceFns {

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WriteLine(object pValue) {
      var text = pValue == null ? String.Empty : pValue.ToString();
      Trace.WriteLine(text);
      TracePublisher.LocalInstance.Publish(new TraceMessage(new StackFrame(1), text, true));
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
    public TraceMessage(string pMessage) : this(null, pMessage, true) { }

    /// <summary>A message raised at the given frame; with <paramref name="pGenerateMessageId"/> it takes the next id of this process, else id 0.</summary>
    public TraceMessage(StackFrame pStackFrame, string pMessage, bool pGenerateMessageId) {
      if (pGenerateMessageId) {
        lock (msLockObject) Id = msId++;
      }
      Message = pMessage;
      UserName = Environment.UserName;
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
    public int Id { get; private set; }
    public string UserName { get; private set; }
    public override string ToString() { return Message; }

    private static int msId;
    private static readonly object msLockObject = new object();

    private static string SafeProcessName() {
      try { return Process.GetCurrentProcess().ProcessName; } catch { return String.Empty; }
    }
  }
}
