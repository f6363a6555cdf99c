/*
 * Abstract base that holds per-operation state for asynchronous work: a caller-supplied token, a
 * timer interval, the managed id of the constructing thread, an AsyncOperation slot and an
 * executed flag. The token and thread id are fixed at construction, while the other values can be
 * set afterwards.
 */
using System.ComponentModel;
using System.Threading;

namespace FensaFen.Persistence {
  internal abstract class AsyncWorkState {

    protected object mAsyncToken;

    /// <summary>
    /// Chains to the two-argument constructor with a timer interval of zero.
    /// </summary>
    protected AsyncWorkState(object pAsyncToken) : this(pAsyncToken, 0) { }

    protected AsyncWorkState(object pAsyncToken, int pTimerInterval) {
      mAsyncToken = pAsyncToken;
      mTimerInterval = pTimerInterval;
      // Captured in the constructor, so it records the thread that created the state, not
      // whichever thread later reads it.
      mThreadId = Thread.CurrentThread.ManagedThreadId;
    }

    public virtual object AsyncToken {
      get { return mAsyncToken; }
    }


    private AsyncOperation mAsyncOperation;

    public AsyncOperation AsyncOperation {
      get { return mAsyncOperation; }
      set { mAsyncOperation = value; }
    }


    private int mTimerInterval;

    public int TimerInterval {
      get { return mTimerInterval; }
      set { mTimerInterval = value; }
    }

    private int mThreadId;

    public int CreatedOnThreadId {
      get { return mThreadId; }
    }

    private bool mAsyncWasExecuted;

    public bool AsyncWasExecuted {
      get { return mAsyncWasExecuted; }
      set { mAsyncWasExecuted = value; }
    }

  }
}
