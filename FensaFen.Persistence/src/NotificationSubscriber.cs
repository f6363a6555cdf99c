using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace FensaFen.Persistence {
  /// <summary>
  /// Information for subscribers to distributed notification.
  /// </summary>
  [Serializable]
  public class NotificationSubscriber {
    private IPrincipal mPrincipal;
    private object mUserToken;
    private object[] mClientArgs;

    /// <summary>
    /// Returns user principal of client.
    /// </summary>
    public IPrincipal Principal {
      get { return mPrincipal; }
    }

    /// <summary>
    /// Returns user token set by client.
    /// </summary>
    public object UserToken {
      get { return mUserToken; }
    }

    /// <summary>
    /// The arguments the client supplied when subscribing. The array is held by reference, not
    /// copied.
    /// </summary>
    public object[] ClientArguments{
      get { return mClientArgs; }
    }

    /// <summary>
    /// Internal, so only this assembly creates subscribers. All values are read-only after
    /// construction.
    /// </summary>
    internal NotificationSubscriber(IPrincipal pPrincipal, object pUserToken, object[] pClientArgs) {
      mPrincipal = pPrincipal;
      mUserToken = pUserToken;
      mClientArgs = pClientArgs;
    }
  }

  /// <summary>
  /// Collection of <see cref="NotificationSubscriber"/>.
  /// </summary>
  [Serializable]
  public class NotificationSubscriberCollection : List<NotificationSubscriber> {
    public NotificationSubscriberCollection() { }
    /// <summary>
    /// Copies the given subscribers into the new list.
    /// </summary>
    public NotificationSubscriberCollection(IEnumerable<NotificationSubscriber> pSubscribers) : base(pSubscribers) { }
  }
}
