/*
 * Gives the base manager a PushClient, created on first request for the server URI and taking this
 * manager as its callback, and closes that client's channel when asked.
 */
namespace FensaFen.EntityModel {
  internal class NotificationCallbackManager : NotificationCallbackManagerBase {
    public NotificationCallbackManager(string serviceUri) : base(null, serviceUri) {
    }

    protected override INotificationService GetNotificationServiceCore() {
      if (_pushClient == null) {
        _pushClient = new PushClient(EntityServerUri, this);
      }
      return _pushClient;
    }

    protected override void CloseChannelCore() {
      if (_pushClient != null) {
        ((PushClient)_pushClient).CloseChannel();
      }
    }

    private INotificationService _pushClient;
  }
}
