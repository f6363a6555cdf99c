using System;
using System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using FensaFen.Util.Wcf.Extensions;

namespace FensaFen.Persistence.Wcf {

  using System;
  using System.ServiceModel;
  using FensaFen.Util.Wcf.Extensions;

  /// <summary>
  /// Subscribe to notification of events on the PersistenceService.
  /// </summary>
  /// 
  [ServiceContract(
    Namespace        = "http://fensafen.com/notification",
    CallbackContract = typeof (INotificationServiceCallback))]
  public interface INotificationService {

    /// <summary>
    /// Subscribe to a notification event from the PersistenceService.
    /// </summary>
    /// 
    /// <param name="pCallback">Delegate to be called.</param>
    /// <param name="pSessionBundle">Authorized user, as defined by the PS on login.</param>
    /// <param name="pServerTypeName">
    ///   Name of an object on the PersistenceService.
    /// </param>
    /// <param name="pServerMethodName">
    ///   Method of the object that raises the Notification event.
    /// </param>
    /// <param name="pUserToken">User data to pass along to be return to the Subscriber.</param>
    /// <param name="pClientArgs">Arguments to be passed when subscribing.</param>
    /// 
    [OperationContract]
    [NetDataContractFormat]
    void Subscribe(
      INotificationServiceCallback pCallback,
      SessionBundle                pSessionBundle,
      string                       pServerTypeName,
      string                       pServerMethodName,
      object                       pUserToken,
      params object[]              pClientArgs);

    /// <summary>
    /// Remove a Subscriber to the Notification event on the PersistenceService.
    /// </summary>
    /// 
    /// <param name="pCallback">Delegate.</param>
    /// <param name="pUserToken">User data, provided when Subscriber was registered.</param>
    /// 
    [OperationContract]
    void Unsubscribe(INotificationServiceCallback pCallback, object pUserToken);
  }

  /// <summary>
  /// Callback contract for INotificationService: the service invokes these operations on the
  /// subscriber over the same duplex session.
  /// </summary>
  [ServiceContract(Namespace = "http://fensafen.com/notification")]
  public interface INotificationServiceCallback {

    /// <summary>
    /// One-way, so delivering a notification never waits on the subscriber's reply. pToken is the
    /// user token supplied to Subscribe, and it carries the same formatting attribute.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    [NetDataContractFormat]
    void OnNotify(object pToken, params object[] pServerArgs);

    /// <summary>
    /// One-way with no arguments, so the service can exercise the callback channel without waiting
    /// on the subscriber.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void Ping();
  }
}
