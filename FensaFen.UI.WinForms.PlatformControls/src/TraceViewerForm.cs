/*
 * Shows trace messages from a subscribed publisher in a grid: an in-process publisher object, the
 * local default publisher, or a remote one named by URL. Each constructor calls Initialize before
 * Subscribe, because Subscribe needs the TraceSubscriber and the Publish handler that Initialize
 * creates. Messages may arrive on other threads, so they are marshalled to the UI thread before
 * being added to the bound list. While suspended they are buffered and are flushed on resume. For
 * a remote URL a thread-pool timer pings the publisher and retries the subscription; minimizing
 * the window suspends display until it is restored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using FensaFen.Util;
using FensaFen.UI.WinForms.DotnetControls;

namespace FensaFen.UI.WinForms.PlatformControls {
  public partial class TraceViewerForm : Form {

    /// <summary>
    /// Takes the technology from configuration. A null URL and a null publisher make Subscribe call
    /// the parameterless StartSubscription.
    /// </summary>
    public TraceViewerForm()
      : this(FensaFenConfig.Instance.Remoting.CommunicationsTechnology) {
    }

    public TraceViewerForm(CommunicationsTechnology pTechnology) {
      Initialize(pTechnology);
      Subscribe(null, null);
    }

    /// <summary>
    /// The URL stays null, so IsRemotePublisher is false and no ping timer is started.
    /// </summary>
    public TraceViewerForm(TracePublisher pTracePublisher) {
      Initialize(FensaFenConfig.Instance.Remoting.CommunicationsTechnology);
      Subscribe(null, pTracePublisher);
    }

    /// <summary>
    /// The technology is taken from the URL prefix, case-insensitively: a "tcp" URL is a Remoting
    /// publisher, anything else is treated as WCF. A null URL throws here.
    /// </summary>
    public TraceViewerForm(string pTracePublisherURL) {
      CommunicationsTechnology communicationsTechnology =
        pTracePublisherURL.ToLower().StartsWith("tcp")
        ? CommunicationsTechnology.Remoting
        : CommunicationsTechnology.Wcf;
      Initialize(communicationsTechnology);
      Subscribe(pTracePublisherURL, null);
    }

    /// <summary>
    /// Only read when Subscribe creates the timer, which the constructors already do. A new value
    /// therefore takes effect only on a later Subscribe, after Unsubscribe has cleared the timer.
    /// </summary>
    public int PingPublisherSeconds {
      get { return mPingPublisherSeconds; }
      set { mPingPublisherSeconds = value; }
    }

    /// <summary>
    /// A remote URL wins. pInSubscribe lets Subscribe name the local publisher before IsSubscribed
    /// has become true.
    /// </summary>
    private string GetPublisherName(bool pInSubscribe) {
      if (IsRemotePublisher) {
        return mRemoteTracePublisherURL;
      }
      if (mTraceSubscriber.IsSubscribed || pInSubscribe) {
        return "Local Publisher";
      }
      return "Not subscribed ";
    }

    /// <summary>
    /// Resuming appends the buffered messages in arrival order and scrolls to the newest row;
    /// suspending only sets the flag. The equality check stops a repeated false from flushing
    /// twice.
    /// </summary>
    private bool Suspended {
      get { return mSuspended; }
      set {
        if (mSuspended == value) {
          return;
        }
        if (!value) {
          mTraceList.AddRange(mSuspendedList);
          mSuspendedList.Clear();
          if (mTraceList.Count > 1) {
            mDataGridView.FirstDisplayedScrollingRowIndex = mTraceList.Count - 1;
          }
        }
        mSuspended = value;
      }
    }

    private bool IsRemotePublisher {
      get { return !String.IsNullOrEmpty(mRemoteTracePublisherURL); }
    }

    /// <summary>
    /// InitializeComponent must create the controls before InitializeEvents wires them, and the
    /// subscriber must exist before its Publish event is hooked.
    /// </summary>
    private void Initialize(CommunicationsTechnology pTechnology) {
      InitializeComponent();
      mTraceSubscriber = TraceSubscriber.CreateInstance(pTechnology);
      InitializeEvents();
      InitializeGrid();
    }

    /// <summary>
    /// The designer turns AutoGenerateColumns off, so only these five read-only columns appear,
    /// each mapping header text to a TraceMessage property.
    /// </summary>
    private void InitializeGrid() {
      mSuspendedList = new List<TraceMessage>();
      mBindingSource.DataSource = mTraceList;
      var bmgr = new DataGridViewBindingManager(mDataGridView, mBindingSource);
      bmgr.Descriptors.Add("Event Id", "Id", DataConverter.ReadOnlyField);
      bmgr.Descriptors.Add("Source", "Source", DataConverter.ReadOnlyField);
      bmgr.Descriptors.Add("User Name", "UserName", DataConverter.ReadOnlyField);
      bmgr.Descriptors.Add("Message", "Message", DataConverter.ReadOnlyField);
      bmgr.Descriptors.Add("Timestamp", "Timestamp", DataConverter.ReadOnlyDateTime);
      InitializeGridView(mDataGridView);
    }

    /// <summary>
    /// Each toolbar button is mapped to the same delegate as its menu item, so both routes run
    /// identical code through ToolBarButtonClickedHandler.
    /// </summary>
    private void InitializeEvents() {
      mExitMenuItem.Click += ExitHandler;
      Resize += ResizeHandler;
      EventHandler handler = SuspendResumeHandler;
      mHandlerMap[mSuspendResumeButton] = handler;
      mSuspendResumeMenuItem.Click += handler;
      handler = SubscribeHandler;
      mHandlerMap[mSubscribeButton] = handler;
      mSubscribeMenuItem.Click += handler;
      handler = UnsubscribeHandler;
      mHandlerMap[mUnsubscribeButton] = handler;
      mUnsubscribeMenuItem.Click += handler;
      mDataGridView.CellContentDoubleClick += DataGridView_CellContentDoubleClick;
      mToolBar.ButtonClick += ToolBarButtonClickedHandler;
      mTraceSubscriber.Publish += TraceSubscriberPublishHandler;
    }

    /// <summary>
    /// Auto-sizing here sees no rows; CaptureTraceMessage sizes the columns again once five rows
    /// exist.
    /// </summary>
    private void InitializeGridView(DataGridView pGridView) {
      pGridView.ScrollBars = ScrollBars.Both;
      pGridView.AllowUserToAddRows = false;
      pGridView.AllowUserToDeleteRows = false;
      pGridView.AllowUserToResizeRows = false;
      pGridView.RowHeadersVisible = false;
      pGridView.AllowUserToOrderColumns = true;
      pGridView.AllowUserToResizeColumns = true;
      pGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      pGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }

    /// <summary>
    /// The URL is stored first so the publisher name and IsRemotePublisher reflect the new target.
    /// The lock serializes this with timer-thread calls from PingTimerCallback. Connection errors
    /// become a grid row instead of propagating, so a constructor still succeeds when the publisher
    /// is unreachable.
    /// </summary>
    private void Subscribe(string pTracePublisherURL, TracePublisher pTracePublisher) {
      mRemoteTracePublisherURL = pTracePublisherURL;
      string publisherName = GetPublisherName(true);

      lock (this) {
        InvokeCaptureTraceMessage(new TraceMessage((StackFrame)null, "Attempting connection to " + publisherName, false));
        try {
          if (pTracePublisher != null) {
            mTraceSubscriber.StartSubscription(pTracePublisher);
          }
          else if (!String.IsNullOrEmpty(pTracePublisherURL)) {
            mTraceSubscriber.StartSubscription(pTracePublisherURL);
          }
          else {
            mTraceSubscriber.StartSubscription();
          }
          InvokeCaptureTraceMessage(new TraceMessage((StackFrame)null, "Connected to " + publisherName, false));
        }
        catch (Exception e) {
          InvokeCaptureTraceMessage(new TraceMessage((StackFrame)null, String.Format("Error connecting to {0}. Error: {1}", publisherName, e.Message), false));
        }
        // One timer per remote subscription; with the default 10 seconds it first fires after
        // 10000 ms and then every 10000 ms. Retries through PingTimerCallback reuse it.
        if (IsRemotePublisher && mTimer == null) {
          mTimer = new System.Threading.Timer(PingTimerCallback, null, PingPublisherSeconds * 1000, PingPublisherSeconds * 1000);
        }
      }
      InvokeUpdateUI();
    }

    /// <summary>
    /// Clearing the URL makes IsRemotePublisher false, so later timer callbacks return early
    /// instead of resubscribing.
    /// </summary>
    private void Unsubscribe() {
      InvokeCaptureTraceMessage(new TraceMessage((StackFrame)null, "Unsubscribing from " + GetPublisherName(false), false));
      mTraceSubscriber.StopSubscription();
      mRemoteTracePublisherURL = null;
      mTimer = null;
      InvokeUpdateUI();
    }

    /// <summary>
    /// Runs on a thread-pool thread. If subscribed it reports a failed ping; if not, for instance
    /// after a failed connection, it retries Subscribe with the same URL on every tick.
    /// </summary>
    private void PingTimerCallback(object pState) {
      if (mIsDisposing) {
        return;
      }
      if (!IsRemotePublisher) {
        return;
      }
      if (mTraceSubscriber.IsSubscribed) {
        if (!mTraceSubscriber.PingPublisher()) {
          InvokeCaptureTraceMessage(new TraceMessage((StackFrame)null, "Connection lost: " + mRemoteTracePublisherURL, false));
          InvokeUpdateUI();
        }
      }
      else {
        Subscribe(mRemoteTracePublisherURL, null);
        InvokeUpdateUI();
      }
    }

    /// <summary>
    /// BeginInvoke posts without blocking the calling thread. Nothing is posted once Dispose has
    /// started.
    /// </summary>
    private void InvokeCaptureTraceMessage(TraceMessage pMessage) {
      if (mIsDisposing) {
        return;
      }
      if (InvokeRequired) {
        BeginInvoke(new TraceEventHandler(CaptureTraceMessage), pMessage);
      }
      else {
        CaptureTraceMessage(pMessage);
      }
    }

    /// <summary>
    /// The cap trims when a message makes the count 2001, dropping the oldest 1000 and leaving
    /// 1001. Columns are auto-sized only when a single add brings the count to exactly 5, which
    /// after trimming does not recur.
    /// </summary>
    private void CaptureTraceMessage(TraceMessage pMessage) {
      if (Suspended) {
        mSuspendedList.Add(pMessage);
        if (mSuspendedList.Count > MaxSize) {
          mSuspendedList.RemoveRange(0, RemovalCount);
        }
      }
      else {
        mTraceList.Add(pMessage);
        if (mTraceList.Count > MaxSize) {
          mTraceList.RemoveRange(0, RemovalCount);
        }
        if (mTraceList.Count > 1) {
          mDataGridView.FirstDisplayedScrollingRowIndex = mTraceList.Count - 1;
        }
        if (mTraceList.Count == 5) {
          AutoSizeColumns();
        }
      }
    }

    private void InvokeUpdateUI() {
      if (InvokeRequired) {
        BeginInvoke(new SimpleEventHandler(UpdateUI));
      }
      else {
        UpdateUI();
      }
    }

    /// <summary>
    /// A remote URL counts as subscribed even when the connection failed. Unsubscribe stays enabled
    /// so the user can stop the retries, and Subscribe stays disabled.
    /// </summary>
    private void UpdateUI() {
      if (this.Controls.Count == 0)
        return;

      if (mIsDisposing) {
        return;
      }
      Text = String.Format("Trace Viewer: [{0}]", GetPublisherName(false));

      // toggle button/menu states
      bool subscribed = mTraceSubscriber.IsSubscribed || IsRemotePublisher;
      mSuspendResumeButton.Enabled = subscribed;
      mSuspendResumeMenuItem.Enabled = subscribed;
      mUnsubscribeButton.Enabled = subscribed;
      mUnsubscribeMenuItem.Enabled = subscribed;
      mSubscribeButton.Enabled = !subscribed;
      mSubscribeMenuItem.Enabled = !subscribed;

      if (Suspended) {
        mSuspendResumeButton.ImageIndex = 0;
        mSuspendResumeButton.Text = "Suspended";
        mSuspendResumeMenuItem.Text = "Resume Tracing";
      }
      else {
        mSuspendResumeButton.ImageIndex = 1;
        mSuspendResumeButton.Text = "Running";
        mSuspendResumeMenuItem.Text = "Suspend Tracing";
      }
    }

    /// <summary>
    /// Header clicks arrive with row index -1 and are ignored.
    /// </summary>
    private void DataGridView_CellContentDoubleClick(object sender, DataGridViewCellEventArgs e) {
      if (e.RowIndex < 0) {
        return;
      }
      TraceMessage msg = (TraceMessage)mDataGridView.Rows[e.RowIndex].DataBoundItem;
      if (msg == null) {
        return;
      }
      TraceMessageDialog.Show(this, msg);
    }

    private void ExitHandler(object pSender, EventArgs pArgs) {
      Unsubscribe();
      Close();
    }

    private void SuspendResumeHandler(object pSender, EventArgs pArgs) {
      Suspended = !Suspended;
      UpdateUI();
    }

    /// <summary>
    /// Cancel keeps the current subscription. An empty URL from the dialog falls through in
    /// Subscribe to the local publisher.
    /// </summary>
    private void SubscribeHandler(object pSender, EventArgs pArgs) {
      TraceViewerSubscriptionDialog dlg = new TraceViewerSubscriptionDialog(mTraceSubscriber.Protocol);
      if (dlg.ShowDialog(this) == DialogResult.Cancel) {
        return;
      }
      mRemoteTracePublisherURL = dlg.URL;
      Subscribe(mRemoteTracePublisherURL, null);
    }

    private void UnsubscribeHandler(object pSender, EventArgs pArgs) {
      Unsubscribe();
    }

    /// <summary>
    /// mWasMinimized guards against repeated Resize events while minimized, which would otherwise
    /// overwrite the saved state with true. Restoring returns to the saved state, flushing the
    /// buffer if tracing was running before.
    /// </summary>
    private void ResizeHandler(object pSender, EventArgs pArgs) {
      if (WindowState == FormWindowState.Minimized) {
        if (mWasMinimized) {
          return;
        }
        mWasMinimized = true;
        mPreMinimizedState = Suspended;
        Suspended = true;
      }
      else if (mWasMinimized) {
        mWasMinimized = false;
        Suspended = mPreMinimizedState;
      }

      UpdateUI();
    }

    /// <summary>
    /// The handlers ignore their arguments, so nulls are passed. A button missing from mHandlerMap
    /// would make the indexer throw.
    /// </summary>
    private void ToolBarButtonClickedHandler(object pSender, ToolBarButtonClickEventArgs pArgs) {
      EventHandler handler = mHandlerMap[pArgs.Button];
      if (handler != null) {
        handler(null, null);
      }
    }

    /// <summary>
    /// May be raised on the subscriber's thread, hence the marshalling call.
    /// </summary>
    private void TraceSubscriberPublishHandler(object sender, PublishEventArgs e) {
      InvokeCaptureTraceMessage(e.TraceMessage);
    }

    private void AutoSizeColumns() {
      mDataGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }

    #region Internals

    /// <summary>
    /// At most 2000 rows are shown or buffered at once.
    /// </summary>
    private const int MaxSize = 2000;
    private const int RemovalCount = 1000;

    internal delegate void SimpleEventHandler();
    internal delegate void TraceEventHandler(TraceMessage pMessage);

    #endregion // Internals

    #region Member_Variables

    private System.Threading.Timer mTimer;
    private string mRemoteTracePublisherURL;
    /// <summary>
    /// Seconds between pings of a remote publisher.
    /// </summary>
    private int mPingPublisherSeconds = 10;
    private TraceSubscriber mTraceSubscriber;
    private bool mSuspended;
    /// <summary>
    /// Bound to the grid through mBindingSource; changes reach it only via CaptureTraceMessage and
    /// the Suspended setter on the UI thread.
    /// </summary>
    private BindableList<TraceMessage> mTraceList = new BindableList<TraceMessage>();
    private List<TraceMessage> mSuspendedList;
    private Dictionary<ToolBarButton, EventHandler> mHandlerMap = new Dictionary<ToolBarButton, EventHandler>();
    private bool mWasMinimized;
    /// <summary>
    /// Set first in Dispose so timer callbacks, message marshalling and UI updates stop before the
    /// controls are torn down.
    /// </summary>
    private bool mIsDisposing;
    /// <summary>
    /// Suspended state saved when the window was minimized, restored on un-minimize.
    /// </summary>
    private bool mPreMinimizedState;
    #endregion // Member_Variables

  }
}
