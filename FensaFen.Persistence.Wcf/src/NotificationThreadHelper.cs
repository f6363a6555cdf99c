using System;
using FensaFen.Util;
using FensaFen.Persistence;
using System.Threading;

namespace FensaFen.Persistence.Wcf {
  /// <summary>
  /// Helper class which invokes and waits for a server method to execute.  It raises an
  /// event when the server method completes.
  /// </summary>
  internal class NotificationThreadHelper {
    private ServerNotifyDelegate mServerDelegate;
    private object[] mArgs;
    private PersistenceManager mPersistenceManager;
    private INotificationManager mManager;
    private Guid mServiceId;
    private Thread mThread;
    private bool mIsStopping;

    /// <summary>
    /// Event notification that the thread has failed or completed.
    /// </summary>
    public event EventHandler<NotificationThreadCompletedEventArgs> NotificationThreadCompleted;
    
    public NotificationThreadHelper(Guid pServiceId, INotificationManager pManager, 
                                    ServerNotifyDelegate pDelegate, PersistenceManager pPersistenceManager, 
                                    params object[] pArgs) {
      
      mServiceId = pServiceId;
      mServerDelegate = pDelegate;
      mArgs = pArgs;
      mPersistenceManager = pPersistenceManager;
      mManager = pManager;
    }

    /// <summary>
    /// Starts the thread of execution.
    /// </summary>
    public void StartThread() {
      mThread = new Thread(new ThreadStart(RunServerMethod));
      mThread.Start();
    }

    /// <summary>
    /// Stops the thread execution.
    /// </summary>
    public void StopThread() {
      if (mIsStopping)
        return;

      TraceFns.WriteLine("Stopping thread for " + mServerDelegate.Method.Name);
      // Stop the thread of execution immediately
      try {
        mThread.Abort();
      }
      catch (Exception e) {
        TraceFns.WriteLine("Error stopping thread: " + e.ToString());
      }

      // Raise this event so that clients can get notified that the thread has been stopped.
      // The subscriber is responsible for reporting this back to the client.
      OnNotificationThreadCompleted(new NotificationThreadCompletedEventArgs(mServiceId));
    }

    private void RunServerMethod() {
      TraceFns.WriteLine(mServerDelegate.Method.Name + " is starting on thread " + Thread.CurrentThread.ManagedThreadId);
      // Invoke the server method
      try {
        mServerDelegate(mServiceId, mManager, mPersistenceManager);
        TraceFns.WriteLine(mServerDelegate.Method.Name + " has completed");
      }
      catch (Exception e) {
        TraceFns.WriteLine(mServerDelegate.Method.Name + " failed: " + e.ToString());
      }

      mIsStopping = true;
      // Raise this event so that clients can get notified that the thread has finished.
      OnNotificationThreadCompleted(new NotificationThreadCompletedEventArgs(mServiceId));
    }

    protected void OnNotificationThreadCompleted(NotificationThreadCompletedEventArgs pArgs) {
      if (NotificationThreadCompleted != null)
        NotificationThreadCompleted(this, pArgs);
    }

  }

  /// <summary>
  /// Event args passed with the NotificationThreadCompleted event
  /// </summary>
  public class NotificationThreadCompletedEventArgs : EventArgs {
    private Guid mServiceId;

    public NotificationThreadCompletedEventArgs(Guid pServiceId) {
      mServiceId = pServiceId;
    }

    public Guid ServiceId {
      get { return mServiceId; }
    }
  }
}
