using System;
using System.Linq;
using System.Threading;
using DALModel;
using FensaFen.Core.Composition;
using Xunit;

namespace FensaFen.EntityModel.Server.Tests {
  [Collection("Server")]
  public class PushTests {
    /// <summary>In-process (local EntityService): Mono's WSDualHttpBinding, the push binding over HTTP, is incomplete.</summary>
    [Fact]
    public void RegisterCallbackReceivesWhatTheMessengerSends() {
      var em = new NorthwindIBEntities(true, null, EntityServiceOption.UseLocalService, CompositionContext.Fake.Name);
      var received = new ManualResetEvent(false);
      MessageInfo message = null;
      // registered from a thread without a SynchronizationContext, as a console client does
      var register = new Thread(() => em.RegisterCallback(typeof(Messenger).AssemblyQualifiedName, "MessengerService", op => {
        if (op.Error != null) throw op.Error;
        message = op.NotificationData.OfType<MessageInfo>().FirstOrDefault();
        if (message != null) received.Set();
      }, "messages"));
      register.Start();
      register.Join();
      Thread.Sleep(1100); // the Messenger forwards only messages stamped after its start
      Messenger.SendMessage("hello", "ann");
      Assert.True(received.WaitOne(10000));
      Assert.Equal("hello", message.Message);
      Assert.Equal("ann", message.Sender);
    }
  }
}
