 using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Manager to send notifications to subscriber(s).
  /// </summary>
  public interface INotificationManager {

     /// <summary>
    /// Send a notification.
    /// </summary>
    void Send(Guid serviceKey, params Object[] args);

    /// <summary>
    /// Send a notification to a specific subscriber.
    /// </summary>
    void Send(Guid serviceKey, NotificationSubscriber subscriber, params Object[] args);

    /// <summary>
    /// Returns all subscribers for a specific service key.
    /// </summary>
    NotificationSubscriberCollection GetSubscribers(Guid serviceKey);
  }

}
