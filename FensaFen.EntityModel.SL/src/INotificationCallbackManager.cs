/*
 * Defines the notification subscription contracts. An internal manager and a public service both
 * subscribe with a session bundle and work state, and unsubscribe with work state alone. The WCF
 * duplex contract carries the same calls in Begin/End form and names INotificationServiceCallback
 * for notices sent from server to client.
 */
using System;
using System.ServiceModel;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  internal interface INotificationCallbackManager  {
    
    void Subscribe(SessionBundle sessionBundle, SubscribeWorkState workstate);
    void Unsubscribe(UnsubscribeWorkState workstate);
    
    /// <summary>
    /// Only the manager has Initialize; the public service contract has no counterpart.
    /// </summary>
    void Initialize();
    
  }

  public interface INotificationService {
    void Subscribe(SessionBundle sessionBundle, SubscribeWorkState workstate);
    void Unsubscribe(UnsubscribeWorkState workstate);
  }

  [ServiceContract(CallbackContract = typeof(INotificationServiceCallback), Namespace =
    "http://vendor.example/notification", Name = "NotificationService")]
  [ServiceKnownType("GetServiceKnownTypes", typeof(KnownTypeHelper))]
  public interface INotificationServiceAsync {
    [OperationContract(AsyncPattern =  true)]
    IAsyncResult BeginSubscribe(SessionBundle sessionBundle, SubscribeWorkState workstate, AsyncCallback callback, Object asyncState);
    void EndSubscribe(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    IAsyncResult BeginUnsubscribe(UnsubscribeWorkState workstate, AsyncCallback callback, Object asyncState);
    void EndUnsubscribe(IAsyncResult result);
  }

  [ServiceContract(Namespace = "http://vendor.example/notification", Name = "NotificationService")]
  public interface INotificationServiceCallback {
    /// <summary>
    /// Both callback operations are one-way, so the server sends them without waiting for a reply.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void OnNotify(Object token, params Object[] serverArgs);
    [OperationContract(IsOneWay = true)]
    void Ping();
  }

}
