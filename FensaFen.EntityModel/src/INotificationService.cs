using System;
using System.ServiceModel;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Notification service contract.
  /// </summary>
  [ServiceContract(CallbackContract = typeof(INotificationServiceCallback), Namespace="http://fensafen.com/notification", Name = "NotificationService")]
  [ServiceKnownType("GetServiceKnownTypes", typeof(KnownTypeHelper))]
  public interface INotificationService {

    /// <summary>
    /// Function to subscribe to notifications.
    /// </summary>
    [OperationContract]
    void Subscribe(SessionBundle sessionBundle, SubscribeWorkState workstate);

    /// <summary>
    /// Function to unsubscribe notifications.
    /// </summary>
    [OperationContract]
    void Unsubscribe(UnsubscribeWorkState workstate);

  }

  /// <summary>
  /// Duplex channel callback to deliver notifications.
  /// </summary>
  [ServiceContract(Namespace = "http://fensafen.com/notification", Name = "NotificationService")]
  [ServiceKnownType("GetServiceKnownTypes", typeof(KnownTypeHelper))]
  public interface INotificationServiceCallback {

    /// <summary>
    /// Function to notify client.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void OnNotify(Object token, params Object[] serverArgs);

    /// <summary>
    /// Function to ping client.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void Ping();

  }
}
