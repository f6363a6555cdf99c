/*
 * Holds one subscription request: the server type and method names, user token and client
 * arguments are data members, while the entity manager, callbacks and service arguments are not
 * serialized. ToSubscriptionOperation packages the token and ServiceArgs into a
 * SubscriptionOperation bound to the same entity manager.
 */
using System;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  [DataContract]
  public class SubscribeWorkState {

    internal SubscribeWorkState(EntityManager entityManager, string serverTypeName, string serverMethodName, Action<SubscriptionOperation> callback,
        object userToken, object[] clientArgs) {

      _entityManager = entityManager;
      this.ServiceTypeName = serverTypeName;
      this.ServiceMethodName = serverMethodName;
      this.ClientAction = callback;
      this.ClientArgs = clientArgs;
      this.UserToken = userToken;

    }
    EntityManager _entityManager;

    [DataMember]
    internal string ServiceTypeName { get; set; }

    [DataMember]
    internal string ServiceMethodName { get; set; }

    [DataMember]
    internal object UserToken { get; set; }

    [DataMember]
    internal object[] ClientArgs { get; set; }

    internal INotificationServiceCallback ServiceCallback { get; set; }

    internal Action<SubscriptionOperation> ClientAction { get; set; }

    internal object[] ServiceArgs { get; set; }

    /// <summary>
    /// NotificationData is whatever ServiceArgs holds at this moment, null if it was never set.
    /// </summary>
    internal SubscriptionOperation ToSubscriptionOperation() {
      var subOp = new SubscriptionOperation(this.UserToken, _entityManager);
      subOp.NotificationData = this.ServiceArgs;
      return subOp;
    }

  }
}
