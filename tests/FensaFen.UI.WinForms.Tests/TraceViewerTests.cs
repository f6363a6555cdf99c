using System;
using System.Linq;
using System.Windows.Forms;
using FensaFen.UI.WinForms.PlatformControls;
using FensaFen.Util;
using Xunit;

namespace FensaFen.UI.WinForms.Tests {
  public class TraceViewerTests {

    [Fact]
    public void TraceViewerShowsWhatTraceFnsPublishes() {
      using (var form = new TraceViewerForm(CommunicationsTechnology.Remoting)) {
        form.Show();
        // The form subscribes to the local publisher, so these messages reach its grid.
        TraceFns.WriteLine("hello from the test");
        TraceFns.WriteLine("and again");
        // DoEvents lets queued updates reach the grid before the rows are read.
        Application.DoEvents();
        var grid = form.Controls.OfType<DataGridView>().Single();
        var messages = grid.Rows.Cast<DataGridViewRow>().Select(r => ((TraceMessage)r.DataBoundItem).Message).ToList();
        Assert.Contains("Connected to Local Publisher", messages);
        Assert.Contains("hello from the test", messages);
        Assert.Contains(grid.Columns.Cast<DataGridViewColumn>(), c => c.HeaderText == "Message");
        Func<string, string, string> cell = (message, header) => grid.Rows.Cast<DataGridViewRow>().Single(r => ((TraceMessage)r.DataBoundItem).Message == message)
          .Cells[grid.Columns.Cast<DataGridViewColumn>().Single(c => c.HeaderText == header).Index].FormattedValue.ToString();
        // Source is the full name of the calling method.
        Assert.Equal(GetType().FullName + ".TraceViewerShowsWhatTraceFnsPublishes", cell("hello from the test", "Source"));
        Assert.Equal(Environment.UserName, cell("hello from the test", "User Name"));
        // Event ids are consecutive, so the second message's id is the first's plus one.
        Assert.Equal(int.Parse(cell("hello from the test", "Event Id")) + 1, int.Parse(cell("and again", "Event Id")));
      }
    }

    [Fact]
    public void TraceViewerSubscribesToARemotePublisherOverTcp() {
      var publisher = TracePublisher.CreateInstance(CommunicationsTechnology.Remoting);
      var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      probe.Start();
      // Port 0 lets the system pick a free port. The probe is stopped so that the publisher can
      // take it.
      int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      publisher.MakeRemotable(port, "TraceViewerTestPublisher");
      using (var form = new TraceViewerForm(publisher.GetPublisherUrl())) {
        form.Show();
        publisher.Publish(new TraceMessage("hello over tcp"));
        var grid = form.Controls.OfType<DataGridView>().Single();
        // Remote delivery arrives later. The loop pumps messages and polls for up to 20 seconds.
        var deadline = DateTime.Now.AddSeconds(20);
        while (DateTime.Now < deadline && !grid.Rows.Cast<DataGridViewRow>().Any(r => ((TraceMessage)r.DataBoundItem).Message == "hello over tcp")) {
          Application.DoEvents();
          System.Threading.Thread.Sleep(20);
        }
        var messages = grid.Rows.Cast<DataGridViewRow>().Select(r => ((TraceMessage)r.DataBoundItem).Message).ToList();
        // On failure, the assert message lists every message received.
        Assert.True(messages.Contains("Connected to tcp://localhost:" + port + "/TraceViewerTestPublisher"), string.Join(" | ", messages));
        Assert.Contains("hello over tcp", messages);
      }
    }
  }
}
