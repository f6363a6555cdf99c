using System.Diagnostics;

namespace FensaFen.Core {
  /// <summary>
  /// Event message logging
  /// </summary>
  internal class EventLogger {
    /// <summary>
    /// The source is registered once under the Application log and reused on later writes.
    /// </summary>
    const string EventLogSourceName = "DevForce Object Server";

    /// <summary>
    /// Plain messages are logged at Information level.
    /// </summary>
    public static void Write(string pMessage) {
      Write(pMessage, EventLogEntryType.Information);
    }

    public static void WriteError(string pMessage) {
      Write(pMessage, EventLogEntryType.Error);
    }

    /// <summary>
    /// Any failure, whether checking or creating the source or writing the entry, is swallowed, so
    /// logging never throws to the caller.
    /// </summary>
    public static void Write(string pMessage, EventLogEntryType pEventLogEntryType) {
      try {
        // Create the source if it does not exist yet.
        // Need admin rights the first time you run this.
        if (!EventLog.SourceExists(EventLogSourceName)) {
          EventLog.CreateEventSource(EventLogSourceName, "Application");
        }

        var eventLog = new EventLog();
        eventLog.Source = EventLogSourceName;
        eventLog.WriteEntry(pMessage, pEventLogEntryType);
      }
      catch { // Cannot write to event log, likely due to security issue.
        // If a security issue does exist, this will throw an error.  It could rightfully throw
        // an error to the client.  This try catch is added to protect against that scenario.
      }
    }
  }
}
