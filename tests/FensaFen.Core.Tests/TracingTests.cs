using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace FensaFen.Core.Tests {
  public class TracingTests {
    class Subscriber : ITraceSubscriberCallback {
      public readonly List<string> Messages = new List<string>();
      public readonly ManualResetEvent Received = new ManualResetEvent(false);
      public void OnPublish(TraceMessage pTraceMessage) {
        // OnPublish may run on a service thread, so additions to Messages are serialized.
        lock (Messages) Messages.Add(pTraceMessage.Message);
        // Other trace output of the process also arrives here, so only the test's own line sets
        // the event.
        if (pTraceMessage.Message == "remote trace check") Received.Set();
      }
    }

    [Fact]
    public void TraceFnsMessageReachesARemoteSubscriberOverNetTcp() {
      var publisher = TracePublisher.LocalInstance;
      // The publisher is one instance per process, so it is made remotable on port 9941 only if no
      // earlier run in the process already did.
      if (!publisher.IsRemoted) publisher.MakeRemotable(9941, "TracePublisherTest");
      var subscriber = new Subscriber();
      var remote = TracePublisher.GetRemoteInstance("net.tcp://127.0.0.1:" + publisher.Port + "/" + publisher.ServiceName, subscriber);
      remote.Subscribe(Guid.NewGuid());

      TraceFns.WriteLine("remote trace check");

      // The wait is at most 20 s, and on failure the message lists everything that did arrive.
      Assert.True(subscriber.Received.WaitOne(20000), "no message: " + string.Join(";", subscriber.Messages));
      Assert.True(remote.Ping());
    }

    [Fact]
    public void TraceMessagesAreWrittenToTheConfiguredDebugLog() {
      var config = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""fensafen.configuration"" type=""System.Configuration.IgnoreSectionHandler"" />
  </configSections>
  <fensafen.configuration xmlns=""http://schemas.fensafen.example/2010/FensaFenConfig"">
    <logging logFile=""MyDebugLog.xml"" />
  </fensafen.configuration>
</configuration>";
      // A separate domain built with this config makes FensaFenConfig.Instance read it there; the
      // result comes back through the domain's "log" data slot.
      var log = IsolatedDomain.Run<string>(IsolatedDomain.Create(config), TraceToTheLog, "log");
      Assert.StartsWith("MyDebugLog.xml\n", log);
      Assert.Contains("FensaFenConfig resolution: ", log);
      Assert.Contains("debug log check", log);
    }

    static void TraceToTheLog() {
      var logFile = FensaFenConfig.Instance.Logging.FullyQualifiedLogFile;
      var host = FensaFen.Core.Composition.CompositionHost.Instance; // its start completes tracing
      TraceFns.WriteLine("debug log check");
      // The write may lag, so this polls up to 100 × 100 ms = 10 s until the file holds the line.
      for (var i = 0; i < 100 && !(File.Exists(logFile) && File.ReadAllText(logFile).Contains("debug log check")); i++) Thread.Sleep(100);
      // The file name goes first so the test checks both the configured name and the contents;
      // "none" marks a missing file.
      AppDomain.CurrentDomain.SetData("log", File.Exists(logFile) ? Path.GetFileName(logFile) + "\n" + File.ReadAllText(logFile) : "none");
    }
  }
}
