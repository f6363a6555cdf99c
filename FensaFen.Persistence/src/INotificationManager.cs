using System;

namespace FensaFen.Persistence {
  /// <summary>
  /// Declares a contract to send events to multiple clients and optionally save information about subscribers for later use.
  /// </summary>
  public interface INotificationManager {
    
    #region Public Methods

    /// <summary>
    /// Sends a PersistenceSubscriber service event from the server to all subscribers.
    /// </summary>
    /// <param name="pServiceKey">The service key.</param>
    /// <param name="pArgs">The service arguments.</param>
    void Send(Guid pServiceKey, params object[] pArgs);
    
        /// <summary>
        /// Sends a PersistenceSubscriber service event from the server to a specified subscriber.
        /// </summary>
        /// <param name="pServiceKey">The service key.</param>
        /// <param name="pSubscriber">The subscriber.</param>
        /// <param name="pArgs">The service arguments.</param>
        void Send(Guid pServiceKey, NotificationSubscriber pSubscriber, params object[] pArgs);
        
        /// <summary>
        /// Gets the collection of subscribers to the specified service.
        /// </summary>
        /// <param name="pServiceKey">The service key.</param>
        /// <returns>The requested NotificationSubscriberCollection.</returns>
        NotificationSubscriberCollection GetSubscribers(Guid pServiceKey);
    #endregion
  }
}
