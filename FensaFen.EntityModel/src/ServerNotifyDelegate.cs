using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Delegate for a server notification method. 
  /// </summary>
  public delegate void ServerNotifyDelegate(Guid serviceKey, INotificationManager notificationManager, EntityManager serverEntityManager);
}
