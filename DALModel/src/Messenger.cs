namespace DALModel {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using FensaFen.EntityModel;

  #region Messenger

  /// <summary>
  /// Messenger service class created explicitly for the Messenger Sample.
  /// </summary>
  public class Messenger {

    /// <summary>
    /// This static list is shared by every caller in the process. Each read and write of its
    /// contents takes a lock on the list itself.
    /// </summary>
    private static List<MessageInfo> Messages = new List<MessageInfo>();
    /// <summary>
    /// Only messages stamped after this moment are forwarded. Starting when the service call begins
    /// means messages queued earlier are not forwarded.
    /// </summary>
    [ThreadStatic]
    private static DateTime LastCall = DateTime.Now;
    [ThreadStatic]
    private static Guid _ServiceKey;
    [ThreadStatic]
    private static INotificationManager _NotifyMgr;
    [ThreadStatic]
    private static EntityManager _EntityMgr;

    /// <summary>
    /// This service method is called from the <see cref="ServerRpcRequestor" /> class's 
    /// SetupServerServiceCall method immediately after all the the 
    /// <see cref="ServerRpcRequestor" />'s <term>Info</term> class's
    /// properties are set.
    /// </summary>
    /// <param name="serviceKey">The <see cref="RpcInfo.ServiceKey" />
    /// identifies this ServerRpcRequestor instance for notification purposes.
    /// </param>
    /// <param name="nmgr">This ServerRpcRequestors's parent notification manager and is provided
    /// only if this server-based service had its <term>HasServerNotificationManager</term>
    /// property set to true prior to the service call being made.</param>
    /// <param name="emgr">This ServerRpcRequestor's parent EntityManager and is provided
    /// only if this server-based service had its <term>HasServerEntityManager</term>
    /// property set to true prior to the service call being made.</param>
    [AllowRpc]
    public static void MessengerService(Guid serviceKey, INotificationManager nmgr,
      EntityManager emgr) {

      // These are per thread, so each running loop keeps its own key, managers and cutoff.
      _ServiceKey = serviceKey;
      _NotifyMgr = nmgr;
      _EntityMgr = emgr;
      LastCall = DateTime.Now;

      // This never returns. The calling thread stays busy for the life of the service and polls
      // once a second.
      while(true) {
        CheckMessages();
        Thread.Sleep(1000);
      }

    }

    /// <summary>
    /// This method compares the Messages collection and sends MessageInfo objects
    /// to all listening clients.
    /// </summary>
    private static void CheckMessages() {
      
      // The Count is read outside the lock. This is only a shortcut to skip the lock when the list
      // is empty.
      if(Messages != null && Messages.Count > 0) {
        List<MessageInfo> sendMessages;
        lock(Messages) {
          // Copying inside the lock lets the sends below run without blocking SendMessage.
          sendMessages = Messages.Where(p => p.TimeSent > LastCall).OrderBy(p => p.TimeSent).ToList();
        }
        foreach(var message in sendMessages) {
          //Send notification only to EntityManagers from which ServerServicesRpcRequestor was spawned.
          _NotifyMgr.Send(_ServiceKey, new object[] { message });
          // This moves the cutoff to the forwarded message. For example, after a
          // message stamped 10:00:00.2 is sent, the next pass only takes messages later than
          // 10:00:00.2.
          LastCall = message.TimeSent;
        }
      }

    }

    /// <summary>
    /// Public method accessed by client applications to add messages to the Messages
    /// collection.
    /// </summary>
    /// <param name="msg">The string text of the message.</param>
    /// <param name="from">The username of the client sending the message.</param>
    public static void SendMessage(string msg, string from) {

      //Sample MessageInfo object with simple populated data.
      MessageInfo message = new MessageInfo(msg, from);
      // The lock is taken on the same list object that CheckMessages locks, so adds and snapshots
      // cannot interleave.
      lock(Messages) {
        Messages.Add(message);
      }

    }

  }

  #endregion

}
