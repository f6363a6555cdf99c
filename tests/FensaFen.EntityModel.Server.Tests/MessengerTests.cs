using System;
using System.Collections.Generic;
using System.Threading;
using DALModel;
using Xunit;

namespace FensaFen.EntityModel.Server.Tests {
  [Collection("Server")]
  public class MessengerTests {
    /// <summary>
    /// Only the broadcast Send is counted; Interlocked is needed because the Messenger loop threads
    /// call it.
    /// </summary>
    private class CountingManager : INotificationManager {
      public int Sent;
      public void Send(Guid serviceKey, params object[] args) { Interlocked.Increment(ref Sent); }
      public void Send(Guid serviceKey, NotificationSubscriber subscriber, params object[] args) { }
      public NotificationSubscriberCollection GetSubscribers(Guid serviceKey) { return new NotificationSubscriberCollection(); }
    }

    [Fact]
    public void TwoRunningServicesEachForwardAMessageThroughTheirOwnManager() {
      var first = new CountingManager();
      var second = new CountingManager();
      var loops = new List<Thread>();
      foreach (var mgr in new[] { first, second }) {
        // Background threads, so a loop that is still running cannot keep the test process alive.
        var loop = new Thread(() => Messenger.MessengerService(Guid.NewGuid(), mgr, null)) { IsBackground = true };
        loop.Start();
        loops.Add(loop);
        // The services are started 200 ms apart.
        Thread.Sleep(200);
      }
      try {
        Thread.Sleep(1100); // the Messenger forwards only messages stamped after its start
        Messenger.SendMessage("hello", "ann");
        // Gives both loops time to pick up and forward the message.
        Thread.Sleep(2500);
        Assert.Equal(1, first.Sent);
        Assert.Equal(1, second.Sent);
      } finally {
        // Both loops are aborted so they stop forwarding before other tests in the Server
        // collection run.
        loops.ForEach(t => t.Abort());
      }
    }
  }
}
