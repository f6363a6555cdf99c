using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FensaFen.Core;

namespace FensaFen.DevTools.TraceViewer.Tests {
  /// <summary>
  /// A process that publishes with TraceFns: it makes its TracePublisher remotable on the port and
  /// service name given, writes "&lt;tag&gt; message &lt;n&gt;" every 200 ms and, when its input closes,
  /// disposes the publisher and ends.
  /// </summary>
  public class PublisherProcess : IDisposable {

    public static void Main(string[] pArgs) {
      TracePublisher.LocalInstance.MakeRemotable(int.Parse(pArgs[0]), pArgs[1]);
      Console.WriteLine("publishing");
      new Thread(() => {
        for (int i = 0; ; i++) {
          TraceFns.WriteLine(pArgs[2] + " message " + i);
          Thread.Sleep(200);
        }
      }) { IsBackground = true }.Start();
      Console.In.ReadToEnd();
      TracePublisher.LocalInstance.Dispose();
      // The publisher's worker and service threads would keep the process alive.
      Environment.Exit(0);
    }

    public PublisherProcess(int pPort, string pServiceName, string pTag) {
      var start = new ProcessStartInfo("mono", String.Format("\"{0}\" {1} {2} {3}",
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FensaFen.DevTools.TraceViewer.Tests.exe"), pPort, pServiceName, pTag)) {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
      };
      mProcess = Process.Start(start);
      if (mProcess.StandardOutput.ReadLine() != "publishing") throw new InvalidOperationException("publisher did not start");
    }

    /// <summary>Closes the publisher's input, so that it stops publishing and ends.</summary>
    public void Dispose() {
      if (mProcess.HasExited) return;
      mProcess.StandardInput.Close();
      if (!mProcess.WaitForExit(20000)) mProcess.Kill();
    }

    private readonly Process mProcess;
  }
}
