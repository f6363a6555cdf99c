using System;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Data contract carrying only the entity server name.
  /// </summary>
  [DataContract]
  public class ServiceNameInfo {
    [DataMember] public String EntityServerName {get; set;}
  }

  /// <summary>
  /// Client-side state for one subscription. Only the service names, token and client arguments are
  /// data members; the callbacks, service arguments and manager stay local.
  /// </summary>
  [DataContract]
  public class SubscribeWorkState {
    internal SubscribeWorkState(
      EntityManager entityManager, String serverTypeName, String serverMethodName,
      Action<SubscriptionOperation> callback, Object userToken, Object[] clientArgs) {
      _entityManager = entityManager;
      ServiceTypeName = serverTypeName;
      ServiceMethodName = serverMethodName;
      ClientAction = callback;
      ClientArgs = clientArgs;
      UserToken = userToken;
    }

    private EntityManager _entityManager;

    internal SubscriptionOperation ToSubscriptionOperation() {
      // Server-supplied ServiceArgs are handed to the client as NotificationData.
      return new SubscriptionOperation(UserToken, _entityManager) { NotificationData = ServiceArgs };
    }

    [DataMember] internal String ServiceTypeName { get; set; }

    [DataMember] internal String ServiceMethodName { get; set; }

    /// <summary>The token value assigned to the query by the client.</summary>
    [DataMember]
    internal Object UserToken { get; set; }

    /// <summary>Any additional arguments that were passed in when starting the open data subscription.</summary>
    [DataMember]
    internal Object[] ClientArgs { get; set; }

    /// <summary>
    /// Not a DataMember, so it is never serialized.
    /// </summary>
    internal INotificationServiceCallback ServiceCallback { get; set; }

    internal Action<SubscriptionOperation> ClientAction { get; set; }

    internal Object[] ServiceArgs { get; set; }

  }

  [DataContract]
  public class UnsubscribeWorkState {
    /// <summary>
    /// The argument is stored as UserToken, the same token used to identify the subscription.
    /// </summary>
    internal UnsubscribeWorkState(Object userState) {
      UserToken = userState;
    }

    /// <summary>The token value assigned to the query by the client.</summary>
    [DataMember]
    public Object UserToken { get; set; }

    internal INotificationServiceCallback ServiceCallback { get; set; }

  }

  public class SubscriptionOperation {

    internal SubscriptionOperation(Object userToken, EntityManager entityManager) {
      _entityManager = entityManager;
      UserToken = userToken;
    }

    /// <summary>
    /// This error constructor leaves _entityManager null, so CancelCallback on such an operation
    /// throws NullReferenceException.
    /// </summary>
    internal SubscriptionOperation(Object userToken, Exception error) {
      UserToken = userToken;
      Error = error;
    }

    private EntityManager _entityManager;

    /// <summary>
    /// Cancels by user token through the owning manager.
    /// </summary>
    public void CancelCallback() {
      _entityManager.CancelCallback(UserToken);
    }

    /// <summary>Any additional arguments that were passed from the server side.</summary>
    public Object[] NotificationData { get; set; }

    /// <summary>Any exception that occurred during the operation.</summary>
    public Exception Error { get; private set; }

    /// <summary>True if an exception occurred during the operation.</summary>
    public Boolean HasError { get { return Error != null; } }

    /// <summary>The user token provided by the callee.</summary>
    public Object UserToken { get; private set; }

  }
}
