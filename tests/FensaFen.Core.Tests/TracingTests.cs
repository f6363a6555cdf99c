using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace FensaFen.Core.Tests {
  public class TracingTests {
    class Subscriber : ITraceSubscriberCallback {
      public readonly List<string> Messages = new List<string>();
      public readonly ManualResetEvent Received = new ManualResetEvent(false);
      public void OnPublish(TraceMessage pTraceMessage) {
        lock (Messages) Messages.Add(pTraceMessage.Message);
        if (pTraceMessage.Message == "remote trace check") Received.Set();
      }
    }

    [Fact]
    public void TraceFnsMessageReachesARemoteSubscriberOverNetTcp() {
      var publisher = TracePublisher.LocalInstance;
      if (!publisher.IsRemoted) publisher.MakeRemotable(9941, "TracePublisherTest");
      var subscriber = new Subscriber();
      var remote = TracePublisher.GetRemoteInstance("net.tcp://127.0.0.1:" + publisher.Port + "/" + publisher.ServiceName, subscriber);
      remote.Subscribe(Guid.NewGuid());

      TraceFns.WriteLine("remote trace check");

      Assert.True(subscriber.Received.WaitOne(20000), "no message: " + string.Join(";", subscriber.Messages));
      Assert.True(remote.Ping());
    }
  }
}
