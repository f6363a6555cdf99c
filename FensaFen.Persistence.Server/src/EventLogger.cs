using System;
using System.Diagnostics;

namespace FensaFen.Persistence.Server {
  internal class EventLogger {

    /// <summary>
    /// This source is registered under the Application log on first use.
    /// </summary>
    private const string EventLogSourceName = "DevForce Object Server";

    /// <summary>
    /// Writes a log entry with an event log type of <c>Information</c> for the  "DevForce Object Server" EventLog source to the provided <paramref name="pMessage"/>.
    /// </summary>
    /// <param name="pMessage">Message to log.</param>
    public static void Write(string pMessage) {
      Write(pMessage, EventLogEntryType.Information);
    }

    /// <summary>
    /// Writes a log entry with an event log type of <c>Error</c> for the  "DevForce Object Server" EventLog source to the provided <paramref name="pMessage"/>.
    /// </summary>
    /// <param name="pMessage">Message to log.</param>
    public static void WriteError(string pMessage) {
      Write(pMessage, EventLogEntryType.Error);
    }

    /// <summary>
    /// Writes a log entry to the "DevForce Object Server" EventLog source to the provided <paramref name="pMessage"/> for the given <see cref="EventLogEntryType"/>.
    /// </summary>
    /// <param name="pMessage">Message to log.</param>
    /// <param name="pEventLogEntryType"><see cref="EventLogEntryType"/> representing the type of message to write</param>
    public static void Write(string pMessage, EventLogEntryType pEventLogEntryType) {
      // Creating an event source needs administrative rights, so the first write can fail under a
      // low-privilege account. Later writes only need the source to exist.
      if (!EventLog.SourceExists(EventLogSourceName))
        EventLog.CreateEventSource(EventLogSourceName, "Application");
      EventLog eventLog = new EventLog() { Source = EventLogSourceName };
      eventLog.WriteEntry(pMessage, pEventLogEntryType);
    }

    
  }
}
