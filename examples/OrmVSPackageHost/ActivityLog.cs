// Stand-in for Visual Studio's activity log service (SVsActivityLog): entries are written to the console.
using System;
namespace VisualStudio.StandIn {
  /// <summary>
  /// Each entry goes to standard error as its source and description only. The entry type, GUID,
  /// HRESULT and path arguments are dropped.
  /// </summary>
  public class ActivityLog : global::Microsoft.VisualStudio.Shell.Interop.IVsActivityLog {
    /// <summary>
    /// Every method returns 0 (S_OK), so callers checking the result always see success. A null
    /// source or description prints as empty text, because string concatenation treats null as
    /// empty.
    /// </summary>
    int global::Microsoft.VisualStudio.Shell.Interop.IVsActivityLog.LogEntry(global::System.UInt32 actType, string pszSource, string pszDescription) { Console.Error.WriteLine("[activity log] " + pszSource + ": " + pszDescription); return 0; }
    int global::Microsoft.VisualStudio.Shell.Interop.IVsActivityLog.LogEntryGuid(global::System.UInt32 actType, string pszSource, string pszDescription, global::System.Guid guid) { Console.Error.WriteLine("[activity log] " + pszSource + ": " + pszDescription); return 0; }
    int global::Microsoft.VisualStudio.Shell.Interop.IVsActivityLog.LogEntryHr(global::System.UInt32 actType, string pszSource, string pszDescription, int hr) { Console.Error.WriteLine("[activity log] " + pszSource + ": " + pszDescription); return 0; }
    int global::Microsoft.VisualStudio.Shell.Interop.IVsActivityLog.LogEntryGuidHr(global::System.UInt32 actType, string pszSource, string pszDescription, global::System.Guid guid, int hr) { Console.Error.WriteLine("[activity log] " + pszSource + ": " + pszDescription); return 0; }
    int global::Microsoft.VisualStudio.Shell.Interop.IVsActivityLog.LogEntryPath(global::System.UInt32 actType, string pszSource, string pszDescription, string pszPath) { Console.Error.WriteLine("[activity log] " + pszSource + ": " + pszDescription); return 0; }
    int global::Microsoft.VisualStudio.Shell.Interop.IVsActivityLog.LogEntryGuidPath(global::System.UInt32 actType, string pszSource, string pszDescription, global::System.Guid guid, string pszPath) { Console.Error.WriteLine("[activity log] " + pszSource + ": " + pszDescription); return 0; }
    int global::Microsoft.VisualStudio.Shell.Interop.IVsActivityLog.LogEntryHrPath(global::System.UInt32 actType, string pszSource, string pszDescription, int hr, string pszPath) { Console.Error.WriteLine("[activity log] " + pszSource + ": " + pszDescription); return 0; }
    int global::Microsoft.VisualStudio.Shell.Interop.IVsActivityLog.LogEntryGuidHrPath(global::System.UInt32 actType, string pszSource, string pszDescription, global::System.Guid guid, int hr, string pszPath) { Console.Error.WriteLine("[activity log] " + pszSource + ": " + pszDescription); return 0; }
  }
}
