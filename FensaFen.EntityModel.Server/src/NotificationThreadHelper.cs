using System;
using System.Threading;
using FensaFen.Core;

namespace FensaFen.EntityModel.Server
{
  /// <summary>
  /// Event data for the NotificationThreadCompleted event.
  /// </summary>
  public class NotificationThreadCompletedEventArgs : EventArgs
  {
    private Guid mServiceId;

    /// <summary>
    /// Constructs a new notification thread cleanup instance.
    /// </summary>
    /// <param name="pServiceId">The id of the service whose thread completed.</param>
    public NotificationThreadCompletedEventArgs(Guid pServiceId)
    {
      mServiceId = pServiceId;
    }

    /// <summary>
    /// Gets the service id associated with this method.
    /// </summary>
    public Guid ServiceId { get { return mServiceId; } }
  }

  /// <summary>
  /// Helper class to manage the thread used to execute a server-side notification delegate.
  /// </summary>
  internal class NotificationThreadHelper
  {
    public event EventHandler<NotificationThreadCompletedEventArgs> NotificationThreadCompleted;

    private ServerNotifyDelegate mServerDelegate;
    private Object[] mArgs;
    private EntityManager mEntityManager;
    private INotificationManager mManager;
    private Guid mServiceId;

    #region Instance Fields
    // thread used to wrap server method
    private System.Threading.Thread mThread;

    // flag will be set when the method has completed
    private bool mIsStopping;
    #endregion

    public NotificationThreadHelper(Guid pServiceId, INotificationManager pManager,
      ServerNotifyDelegate pDelegate, EntityManager pEntityManager,
      params Object[] pArgs)
    {
      mServiceId = pServiceId;
      mServerDelegate = pDelegate;
      mArgs = pArgs;
      mEntityManager = pEntityManager;
      mManager = pManager;
    }

    #region Thread Helper Methods

    public void StartThread()
    {
      mThread = new Thread(RunServerMethod);
      mThread.Start();
    }

    public void StopThread()
    {
      if (mIsStopping) return;
      
      TraceFns.WriteLine("Stopping thread for " + mServerDelegate.Method.Name); 

      try
      {
        mThread.Abort();
      }
      catch (Exception ex)
      {
        TraceFns.WriteLine("Error stopping thread: " + ex.ToString()); 
      }

      // make sure this routine is called
      OnNotificationThreadCompleted(
        new NotificationThreadCompletedEventArgs(mServiceId));
    }

    private void RunServerMethod()
    {
      TraceFns.WriteLine(mServerDelegate.Method.Name + " is starting on thread "
        + Thread.CurrentThread.ManagedThreadId.ToString()); 
      try
      {
        mServerDelegate.Invoke(mServiceId, mManager, mEntityManager);
        TraceFns.WriteLine(mServerDelegate.Method.Name + " has completed");
      }
      catch (Exception ex)
      {
        TraceFns.WriteLine("Error in " + mServerDelegate.Method.Name + ": " + ex.ToString());
      }
      mIsStopping = true;
      OnNotificationThreadCompleted(new NotificationThreadCompletedEventArgs(mServiceId));
    }

    #endregion

    protected void OnNotificationThreadCompleted(NotificationThreadCompletedEventArgs pArgs)
    {
      EventHandler<NotificationThreadCompletedEventArgs> handler = NotificationThreadCompleted;
      if (handler != null)
      {
        handler(this, pArgs);
      }
    }
  }
}
