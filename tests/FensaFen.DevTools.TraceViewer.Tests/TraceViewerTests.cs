using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FensaFen.Core;
using Xunit;

namespace FensaFen.DevTools.TraceViewer.Tests {
  public class TraceViewerTests {

    /// <summary>
    /// The viewer pings its publisher every 10 seconds: the first ping after the publisher ends
    /// finds the connection lost, a later one subscribes again.
    /// </summary>
    [Fact]
    public void ShowsWhatAPublishingProcessSendsAndResubscribesAfterItRestarts() {
      // Both publisher processes use the same port and service, so the second one answers at the
      // same url.
      const int port = 19931;
      const string service = "TraceViewerJob";
      var url = String.Format("net.tcp://localhost:{0}/{1}", port, service);
      var first = new PublisherProcess(port, service, "first");
      var form = new TraceViewerForm(url);
      try {
        form.Show();
        Assert.True(WaitFor(form, m => m.StartsWith("first message"), 20), String.Join(" | ", Messages(form)));
        first.Dispose();
        using (new PublisherProcess(port, service, "second")) {
          // 45 s allows one 10 s ping to find the loss and a later one to subscribe again.
          Assert.True(WaitFor(form, m => m.StartsWith("second message"), 45), String.Join(" | ", Messages(form)));
          var messages = Messages(form);
          Assert.Contains("Connection lost: " + url, messages);
          // Connected once to the first publisher and once after resubscribing.
          Assert.Equal(2, messages.Count(m => m == "Connected to " + url));
          // unsubscribes while the publisher still answers
          form.Dispose();
        }
      } finally {
        // finally also covers a failure before the explicit disposals.
        form.Dispose();
        first.Dispose();
      }
    }

    private static bool WaitFor(Form pForm, Func<string, bool> pMatch, int pSeconds) {
      var deadline = DateTime.Now.AddSeconds(pSeconds);
      while (DateTime.Now < deadline) {
        // The wait runs on the UI thread, so DoEvents lets the grid take new rows.
        Application.DoEvents();
        if (Messages(pForm).Any(pMatch)) return true;
        Thread.Sleep(50);
      }
      return false;
    }

    private static List<string> Messages(Form pForm) {
      var grid = pForm.Controls.OfType<DataGridView>().Single();
      // Rows are bound to TraceMessage items.
      return grid.Rows.Cast<DataGridViewRow>().Select(r => ((TraceMessage)r.DataBoundItem).Message).ToList();
    }
  }
}
