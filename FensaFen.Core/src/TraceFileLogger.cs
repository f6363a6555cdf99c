using System;
using System.IO;

// ReSharper disable once CheckNamespace
namespace FensaFen.Core {
  /// <summary>
  /// Writes each message as a line to the debug log file, which it starts afresh (see
  /// <see cref="Configuration.LoggingElement.FullyQualifiedLogFile"/>).
  /// </summary>
  public class TraceFileLogger : ITraceLogger {
    private readonly object _lock = new object();
    private readonly string _logFile;

    public TraceFileLogger(string logFile) {
      _logFile = logFile;
      File.WriteAllText(logFile, string.Empty);
    }

    public bool IsSingleThreaded { get { return false; } }

    public void Log(object message) {
      lock (_lock) {
        File.AppendAllText(_logFile, message + Environment.NewLine);
      }
    }
  }
}
