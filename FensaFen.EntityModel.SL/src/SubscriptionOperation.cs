/*
 * Result handed to a subscription callback, carrying the notification data, the user token and an
 * optional error.
 */
using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Contains details about the subscription operation.
  /// </summary>
  public class SubscriptionOperation  {
    internal SubscriptionOperation(Object userToken, EntityManager entityManager) {
      _entityManager = entityManager;
      this.UserToken = userToken;
    }

    /// <summary>
    /// This constructor leaves the entity manager unset, and CancelCallback depends on it.
    /// </summary>
    internal SubscriptionOperation(Object userToken, Exception error) {
      this.UserToken = userToken;
      this.Error = error;
    }

    /// <summary>
    /// Cancels by user token through the entity manager that created this operation.
    /// </summary>
    public void CancelCallback() {
      _entityManager.CancelCallback(this.UserToken);
    }

    public object[] NotificationData {
      get;
      set;
    }

    public Exception Error {
      get;
      private set;
    }

    public Boolean HasError {
      get {
        return this.Error != null;
      }
    }

    public object UserToken {
      get;
      private set;
    }

    private EntityManager _entityManager;
  }
}
