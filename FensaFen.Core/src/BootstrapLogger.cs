using FensaFen.Core.Reflection;

using System.Collections.Generic;
using System.Collections.ObjectModel;

// ReSharper disable once CheckNamespace
namespace FensaFen.Core {
  /// <summary>
  /// Logger used in the first stage in booting DevForce (before tracing is configured).
  /// This one does not use configuration settings so can log all messages.
  /// </summary>
  internal class BootstrapLogger : ITraceLogger {
    /// <summary>
    /// Every message is kept in memory without limit until the logger is discarded.
    /// </summary>
    private readonly List<TraceMessage> __messages = new List<TraceMessage>();
    private static readonly object _lock = new object();

    /// <summary>
    /// Gets messages logged by this logger.
    /// </summary>
    public IList<TraceMessage> Messages {
      // Returns a read-only view over the live list, so messages logged later still appear through
      // it.
      get {
        lock (_lock) {
          return new ReadOnlyCollection<TraceMessage>(__messages);
        }
      }
    }

    /// <summary>
    /// Logs simple message.
    /// </summary>
    /// <param name="message">Message to log</param>
    public void Log(object message) {
      lock (_lock) {
        var tm = message as TraceMessage;
        // Objects that are not TraceMessages are wrapped using ToString, so a null message throws.
        __messages.Add(tm ?? new TraceMessage(message.ToString()));
      }
    }

    /// <summary>
    /// Gets indication of is this logger single-threaded.
    /// </summary>
    public bool IsSingleThreaded {
      get { return false; }
    }
  }
}
