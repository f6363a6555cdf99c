// Stand-in for the customer's Garvinex.Cache.PerformanceLogger: times a block and, when enabled, writes the
// elapsed time and LogMessage through log4net on Dispose.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using log4net;

namespace Garvinex.Cache {
  public class PerformanceLogger : IDisposable {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly Stopwatch mWatch = Stopwatch.StartNew();
    private readonly bool mEnabled;

    public PerformanceLogger(string pLogMessage, bool pEnabled) {
      LogMessage = pLogMessage;
      mEnabled = pEnabled;
    }

    public string LogMessage { get; set; }

    public string ObjectArrayToString(object[] pArgs) {
      if (pArgs == null) return "";
      var sb = new StringBuilder();
      foreach (var arg in pArgs) {
        if (sb.Length > 0) sb.Append(", ");
        sb.Append(arg);
      }
      return sb.ToString();
    }

    public void Dispose() {
      mWatch.Stop();
      if (mEnabled) {
        Log.DebugFormat("{0:0} ms {1}", mWatch.Elapsed.TotalMilliseconds, LogMessage);
      }
    }
  }
}
