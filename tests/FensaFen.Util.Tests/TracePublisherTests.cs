using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FensaFen.Util.Tests {
  public class TracePublisherTests {

    /// <summary>Child process of the test: subscribes to the publisher at the URL given, as a trace viewer does, and waits.</summary>
    public static void Main(string[] pArgs) {
      TraceSubscriber.CreateInstance(CommunicationsTechnology.Remoting).StartSubscription(pArgs[0]);
      Console.WriteLine("subscribed");
      Console.In.ReadToEnd();
    }

    [Fact]
    public void ASubscriberWhoseProcessHasGoneIsDroppedAndTheOthersKeepReceiving() {
      // Binding to port 0 yields a free port, which is released for the publisher to take.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      TracePublisher.LocalInstance.MakeRemotable(port, TracePublisher.DefaultServiceName);
      var live = TraceSubscriber.CreateInstance(CommunicationsTechnology.Remoting);
      var received = new List<string>();
      live.Publish += (s, e) => received.Add(e.TraceMessage.Message);
      live.StartSubscription();

      // Starts this test assembly under mono, passing the publisher URL.
      var start = new ProcessStartInfo("mono", String.Format("\"{0}\" {1}",
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FensaFen.Util.Tests.exe"), TracePublisher.LocalInstance.GetPublisherUrl())) {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
      };
      using (var viewer = Process.Start(start)) {
        // Waiting for "subscribed" makes sure the viewer is registered before it is killed.
        Assert.Equal("subscribed", viewer.StandardOutput.ReadLine());
        viewer.Kill();
        viewer.WaitForExit();
      }

      // Publishing with the dead subscriber still listed must drop it, and the live one must
      // receive both lines in order.
      TraceFns.WriteLine("after the viewer has gone");
      TraceFns.WriteLine("and once more");
      Assert.Equal(new[] { "after the viewer has gone", "and once more" }, received);
    }
  }
}
