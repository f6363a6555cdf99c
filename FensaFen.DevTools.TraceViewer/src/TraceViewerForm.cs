/*
 * Hosts a Windows Forms window that subscribes to a trace publisher, either an object, a URL or
 * the default local one, and shows each received TraceMessage as a row in a grid bound to a
 * BindingList. New messages from the subscriber's Publish event, along with status notes from
 * Subscribe, Unsubscribe and the ping timer, enter through InvokeCaptureTraceMessage. That method
 * marshals to the UI thread before CaptureTraceMessage appends and trims the list. While
 * suspended, messages are parked in a side list and flushed into the grid on resume; minimizing
 * forces suspension and restoring brings back the earlier state. For a URL subscription, a
 * thread-pool timer pings the publisher and resubscribes when the subscription is gone. UpdateUI
 * recomputes the caption and which buttons and menu items are enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.Core;

namespace FensaFen.DevTools.TraceViewer {
    /// <summary>
    /// Form that subscribes to a given <see cref="TracePublisher"/> and provides a gui interface to the messages it receives.
    /// </summary>
    public class TraceViewerForm : System.Windows.Forms.Form {
        /// <summary>
        /// Delegate types passed to BeginInvoke so UpdateUI and CaptureTraceMessage can be posted
        /// to the UI thread.
        /// </summary>
        internal delegate void SimpleEventHandler();
        internal delegate void TraceEventHandler(TraceMessage pMessage);

        /// <summary>
        /// When a list grows past MaxSize, its oldest RemovalCount entries are dropped: adding the
        /// 2001st message leaves 1001.
        /// </summary>
        const int MaxSize = 2000;
        const int RemovalCount = 1000;

        /// <summary>
        /// Read only when Subscribe first creates mTimer, so changing it later does not alter a
        /// timer that already exists.
        /// </summary>
        private int mPingPublisherSeconds = 10;
        /// <summary>
        /// Created at most once, while null, by Subscribe; its callback runs on a thread-pool
        /// thread, not the UI thread.
        /// </summary>
        System.Threading.Timer mTimer;
        /// <summary>
        /// A non-empty value marks the subscription as remote and drives IsRemotePublisher, the
        /// window caption and the ping callback.
        /// </summary>
        private String mRemoteTracePublisherURL;
        private TraceSubscriber mTraceSubscriber;
        private TraceList mTraceList = new TraceList();
        private bool mSuspended;
        /// <summary>
        /// Buffers messages that arrive while Suspended is true; the Suspended setter moves them
        /// into mTraceList on resume.
        /// </summary>
        private List<TraceMessage> mSuspendedList;
        /// <summary>
        /// Set on the first Resize that finds the window minimized, so later minimized Resize
        /// events don't overwrite mPreMinimizedState.
        /// </summary>
        private bool mWasMinimized;
        /// <summary>
        /// Set first thing in Dispose; callbacks check it so nothing is posted to or drawn on a
        /// form being torn down.
        /// </summary>
        private bool mIsDisposing;
        private bool mPreMinimizedState;

        private System.Windows.Forms.StatusBar mStatusBar;
        private System.Windows.Forms.SaveFileDialog mSaveFileDialog;
        private System.Windows.Forms.OpenFileDialog mOpenFileDialog;
        private System.Windows.Forms.ImageList mImageList;
        private System.Windows.Forms.MainMenu mMainMenu;
        private System.Windows.Forms.StatusBarPanel mMessagePanel;
        private System.Windows.Forms.MenuItem mViewMenuItem;
        private System.Windows.Forms.MenuItem mExitMenuItem;
        private System.Windows.Forms.ToolBar mToolBar;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem5;
        private System.Windows.Forms.ToolBarButton mSubscribeButton;
        private System.Windows.Forms.ToolBarButton mUnsubscribeButton;
        private System.Windows.Forms.ToolBarButton mSuspendResumeButton;
        private System.Windows.Forms.MenuItem mSubscribeMenuItem;
        private System.Windows.Forms.MenuItem mUnsubscribeMenuItem;
        private System.Windows.Forms.MenuItem mSuspendResumeMenuItem;
        private System.Windows.Forms.BindingSource mBindingSource;
        private System.Windows.Forms.DataGridView mDataGridView;
        private System.Windows.Forms.Label label1;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Toolbar buttons have no Click event of their own, so each button maps to the same
        /// handler as its menu item and ToolBarButtonClickedHandler dispatches through this map.
        /// </summary>
        System.Collections.Generic.Dictionary<ToolBarButton, EventHandler> mHandlerMap = new Dictionary<ToolBarButton, EventHandler>();

        /// <summary>
        /// Constructor for <see cref="TraceViewerForm"/> that displays publisher events from a locally published <see cref="TracePublisher"/>.
        /// </summary>
        public TraceViewerForm() {
            // Passing neither URL nor publisher makes Subscribe fall through to the parameterless
            // StartSubscription.
            Initialize();
            Subscribe(null, null);
        }

        /// <summary>
        /// Constructor for <see cref="TraceViewerForm"/> that displays publisher events from the <see cref="TracePublisher"/> argument passed.
        /// </summary>
        /// <param name="pTracePublisher">The <seealso cref="TracePublisher"/> to be subscribed to.</param>
        public TraceViewerForm(TracePublisher pTracePublisher) {
            Initialize();
            Subscribe(null, pTracePublisher);
        }

        /// <summary>
        /// Constructor for <see cref="TraceViewerForm"/> that attempts to subscribe to a remote publisher given a valid URL.
        /// </summary>
        public TraceViewerForm(string pTracePublisherURL) {
            Initialize();
            Subscribe(pTracePublisherURL, null);
        }

        public int PingPublisherSeconds {
            get { return this.mPingPublisherSeconds; }
            set { this.mPingPublisherSeconds = value; }
        }
        /// <summary>
        /// pInSubscribe lets Subscribe name the local publisher in its "Attempting" and "Connected"
        /// messages before IsSubscribed has become true; a remote URL always wins over the local
        /// names.
        /// </summary>
        private string GetPublisherName(bool pInSubscribe) {
            if (IsRemotePublisher) {
                return mRemoteTracePublisherURL;
            } else if (mTraceSubscriber.IsSubscribed || pInSubscribe) {
                return "Local Publisher";
            } else {
                return "Not subscribed ";
            }
        }

        private bool Suspended {
            get {
                return this.mSuspended;
            }
            set {
                if (this.mSuspended == value)
                    return;
                // Resuming replays the buffered messages in arrival order straight into
                // mTraceList, then scrolls to the last row; suspending only flips the flag.
                if (!value) {
                    mSuspendedList.ForEach(i => mTraceList.Add(i));
                    mSuspendedList.Clear();
                    // Scrolling is done only with two or more rows, so an empty or single-row grid
                    // is left alone.
                    if (this.mTraceList.Count > 1) {
                        this.mDataGridView.FirstDisplayedScrollingRowIndex = mTraceList.Count - 1;
                    }
                }
                this.mSuspended = value;
            }
        }

        private bool IsRemotePublisher {
            get { return !String.IsNullOrEmpty(mRemoteTracePublisherURL); }
        }

        /// <summary>
        /// The subscriber must exist before InitializeEvents hooks its Publish event, and the
        /// controls must exist before both.
        /// </summary>
        private void Initialize() {
            InitializeComponent();
            this.mTraceSubscriber = new TraceSubscriber();
            InitializeEvents();
            InitializeGrid();
        }
        /// <summary>
        /// Set up trace grid.
        /// </summary>
        private void InitializeGrid() {
            // The buffer is created here, before any constructor calls Subscribe and so before any
            // message can be captured.
            mSuspendedList = new List<TraceMessage>();
            mBindingSource.DataSource = mTraceList;

            // Each DataPropertyName must match a TraceMessage property; the designer turns
            // AutoGenerateColumns off, so only these five columns appear.
            AddColumn("Id", "Event Id", typeof(int));
            AddColumn("Source", "Source", typeof(string));
            AddColumn("UserName", "User Name", typeof(string));
            AddColumn("Message", "Message", typeof(string));
            AddColumn("Timestamp", "Timestamp", typeof(DateTime));
            mDataGridView.DataSource = this.mBindingSource;
            this.InitializeGridView(mDataGridView);
        }

        /// <summary>
        /// Numeric and DateTime columns are right-aligned; DateTime cells use the "G" format, which
        /// is the general date with long time.
        /// </summary>
        private DataGridViewColumn AddColumn(String propertyName, String headerText, Type dataType) {
            DataGridViewTextBoxColumn dgcol = new DataGridViewTextBoxColumn();
            dgcol.DataPropertyName = propertyName;
            dgcol.HeaderText = headerText;
            dgcol.ValueType = dataType;
            dgcol.Resizable = DataGridViewTriState.True;
            dgcol.SortMode = DataGridViewColumnSortMode.Automatic;
            if (TypeFns.IsNumericType(dataType)) {
                dgcol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                dgcol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            } else if (dataType == typeof(DateTime)) {

                dgcol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                dgcol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                dgcol.DefaultCellStyle.Format = "G";
            }
            this.mDataGridView.Columns.Add(dgcol);
            return dgcol;
        }
        private void InitializeEvents() {
            this.mExitMenuItem.Click += new EventHandler(ExitHandler);
            this.Resize += new EventHandler(ResizeHandler);

            EventHandler handler = new EventHandler(SuspendResumeHandler);
            this.mHandlerMap[mSuspendResumeButton] = handler;
            this.mSuspendResumeMenuItem.Click += handler;
            handler = new EventHandler(SubscribeHandler);
            this.mHandlerMap[mSubscribeButton] = handler;
            mSubscribeMenuItem.Click += handler;
            handler = new EventHandler(UnsubscribeHandler);
            this.mHandlerMap[mUnsubscribeButton] = handler;
            mUnsubscribeMenuItem.Click += handler;
            this.mDataGridView.CellContentDoubleClick += new DataGridViewCellEventHandler(DataGridView_CellContentDoubleClick);
            mToolBar.ButtonClick += new ToolBarButtonClickEventHandler(ToolBarButtonClickedHandler);

            // Publish is handled through InvokeCaptureTraceMessage, so a message raised off the UI
            // thread is marshalled before it touches the grid.
            this.mTraceSubscriber.Publish += new EventHandler<PublishEventArgs>(TraceSubscriberPublishHandler);
        }
        private void InitializeGridView(DataGridView pGridView) {
            pGridView.ScrollBars = ScrollBars.Both;
            pGridView.AllowUserToAddRows = false;
            pGridView.AllowUserToDeleteRows = false;
            pGridView.AllowUserToResizeRows = false;
            pGridView.RowHeadersVisible = false;

            pGridView.AllowUserToOrderColumns = true;
            pGridView.AllowUserToResizeColumns = true;
            pGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            pGridView.AutoResizeColumns(System.Windows.Forms.DataGridViewAutoSizeColumnsMode.DisplayedCells);
        }
        /// <summary>
        /// The URL is stored before anything else so that GetPublisherName and IsRemotePublisher
        /// already describe the new target. An explicit publisher object takes precedence over a
        /// URL, and a URL over the default. A connection failure is caught and shown as a grid row
        /// rather than thrown, so the constructors still finish.
        /// </summary>
        private void Subscribe(string pTracePublisherURL, TracePublisher pTracePublisher) {
            this.mRemoteTracePublisherURL = pTracePublisherURL;
            String publisherName = this.GetPublisherName(true);
            // Serialises subscription attempts between the UI thread and the ping timer's
            // thread-pool callback.
            lock (this) {
                this.InvokeCaptureTraceMessage(new TraceMessage(null, "Attempting connection to " + publisherName, false));
                try {
                    if (pTracePublisher != null) {
                        this.mTraceSubscriber.StartSubscription(pTracePublisher);
                    } else if (!String.IsNullOrEmpty(pTracePublisherURL)) {
                        this.mTraceSubscriber.StartSubscription(pTracePublisherURL);
                    } else {
                        this.mTraceSubscriber.StartSubscription();
                    }
                    this.InvokeCaptureTraceMessage(new TraceMessage(null, "Connected to " + publisherName, false));


                } catch (Exception e) {

                    this.InvokeCaptureTraceMessage(new TraceMessage(null, String.Format("Error connecting to {0}. Error: {1}", publisherName, e.Message), false));
                }
                // The timer is started for a URL even when the connection just failed, so
                // PingTimerCallback keeps retrying.
                if (IsRemotePublisher) {
                    if (this.mTimer == null) {
                        // Both the first due time and the period are in milliseconds: with the
                        // default of 10 seconds, the first ping comes after 10000 ms and then
                        // every 10000 ms.
                        this.mTimer = new System.Threading.Timer(this.PingTimerCallback, null, PingPublisherSeconds * 1000, PingPublisherSeconds * 1000);
                    }
                }
            }
            InvokeUpdateUI();
        }
        /// <summary>
        /// The message is logged before the URL is cleared so it still names the remote publisher.
        /// Clearing the URL makes IsRemotePublisher false, and later timer callbacks then return at
        /// once.
        /// </summary>
        private void Unsubscribe() {
            this.InvokeCaptureTraceMessage(new TraceMessage(null, "Unsubscribing from " + GetPublisherName(false), false));
            this.mTraceSubscriber.StopSubscription();
            this.mRemoteTracePublisherURL = null;
            mTimer = null;
            InvokeUpdateUI();
        }

        /// <summary>
        /// Runs on a thread pool thread. While subscribed, a failed ping is reported as a lost
        /// connection. When not subscribed, it calls Subscribe again with the same URL; mTimer is
        /// already set, so no second timer is made.
        /// </summary>
        private void PingTimerCallback(object pState) {
            if (this.mIsDisposing)
                return;
            if (!IsRemotePublisher)
                return;
            if (this.mTraceSubscriber.IsSubscribed) {
                if (!this.mTraceSubscriber.PingPublisher()) {
                    this.InvokeCaptureTraceMessage(new TraceMessage(null, "Connection lost: " + this.mRemoteTracePublisherURL, false));
                    InvokeUpdateUI();
                }
            } else {
                Subscribe(mRemoteTracePublisherURL, null);
                InvokeUpdateUI();
            }
        }

        /// <summary>
        /// BeginInvoke posts without waiting, so a publishing thread is not blocked by the UI;
        /// messages that arrive after disposal began are dropped.
        /// </summary>
        private void InvokeCaptureTraceMessage(TraceMessage pMessage) {
            if (this.mIsDisposing)
                return;
            if (this.InvokeRequired) {
                BeginInvoke(new TraceEventHandler(CaptureTraceMessage), new object[] { pMessage });
            } else {
                CaptureTraceMessage(pMessage);
            }
        }
        /// <summary>
        /// Must run on the UI thread, because it changes the bound list and the grid's scroll
        /// position.
        /// </summary>
        private void CaptureTraceMessage(TraceMessage pMessage) {


            if (this.Suspended) {
                mSuspendedList.Add(pMessage);
                // The buffer uses the same cap as the grid list: at 2001 buffered entries the
                // oldest 1000 go.
                if (mSuspendedList.Count > MaxSize) {
                    mSuspendedList.RemoveRange(0, RemovalCount);
                }
                return;
            }

            mTraceList.Add(pMessage);
            // keep the list from growing indefinitely
            if (mTraceList.Count > MaxSize) {
                // Each RemoveAt on the BindingList raises its own list-changed notification to the
                // bound grid, 1000 in one trim.
                for (int i = 0; i < RemovalCount; i++) {
                    mTraceList.RemoveAt(0);
                }
            }
            if (mTraceList.Count > 1) {
                // An exception from scrolling is ignored; by then the message has already been
                // added to the list.
                try {
                    mDataGridView.FirstDisplayedScrollingRowIndex = mTraceList.Count - 1;
                } catch { }
            }

            // if this is the 5th message - autosize the columns ( just once)
            if (mTraceList.Count == 5) {
                AutoSizeColumns();
            }
        }
        private void InvokeUpdateUI() {
            if (this.InvokeRequired) {
                this.BeginInvoke(new SimpleEventHandler(UpdateUI));
            } else {
                UpdateUI();
            }
        }
        /// <summary>
        /// Safe to call repeatedly; it derives every enabled flag and label from the current
        /// subscription and suspension state.
        /// </summary>
        private void UpdateUI() {
            if (this.Controls.Count == 0)
                return;
            if (this.mIsDisposing)
                return;
            this.Text = String.Format("Trace Viewer: [{0}]", GetPublisherName(false));
            // A stored remote URL counts as subscribed even after a failed connection, so
            // Unsubscribe stays enabled and Subscribe disabled while the timer retries.
            bool isSubscribed = this.mTraceSubscriber.IsSubscribed || IsRemotePublisher; 
            
            mSuspendResumeButton.Enabled = isSubscribed;
            mSuspendResumeMenuItem.Enabled = isSubscribed;
            mUnsubscribeButton.Enabled = isSubscribed;
            mUnsubscribeMenuItem.Enabled = isSubscribed;
            mSubscribeButton.Enabled = !(isSubscribed);
            mSubscribeMenuItem.Enabled = !(isSubscribed);
            // Image 0 shows the suspended state and image 1 the running state; the menu text names
            // the action a click will perform.
            if (this.Suspended) {
                mSuspendResumeButton.ImageIndex = 0;
                mSuspendResumeButton.Text = "Suspended";
                mSuspendResumeMenuItem.Text = "Resume Tracing";
            } else {
                mSuspendResumeButton.ImageIndex = 1;
                mSuspendResumeButton.Text = "Running";
                mSuspendResumeMenuItem.Text = "Suspend Tracing";
            }
        }



        /// <summary>
        /// A header cell gives RowIndex -1 and is ignored; the row's bound TraceMessage is opened
        /// in the detail dialog.
        /// </summary>
        private void DataGridView_CellContentDoubleClick(object sender, DataGridViewCellEventArgs e) {
            if (e.RowIndex < 0)
                return;
            TraceMessage sel = (TraceMessage)this.mDataGridView.Rows[e.RowIndex].DataBoundItem;

            if (sel == null)
                return;
            TraceMessageDialog.Show(this, sel);
        }


        /// <summary>
        /// Unsubscribes before closing so the subscription is stopped while the form still exists.
        /// </summary>
        private void ExitHandler(object pSender, EventArgs pArgs) {
            this.Unsubscribe();
            this.Close();
        }

        /// <summary>
        /// Turning Suspended off also flushes the buffered messages into the grid.
        /// </summary>
        private void SuspendResumeHandler(object pSender, EventArgs pArgs) {
            this.Suspended = !this.Suspended;
            this.UpdateUI();
        }

        /// <summary>
        /// The dialog is seeded with the subscriber's Protocol. On Cancel nothing changes;
        /// otherwise the chosen URL replaces any previous target.
        /// </summary>
        private void SubscribeHandler(object pSender, EventArgs pArgs) {
            TraceViewerSubscriptionDialog dialog = new TraceViewerSubscriptionDialog(this.mTraceSubscriber.Protocol);
            DialogResult result = dialog.ShowDialog(this);
            if (result == DialogResult.Cancel) {
                return;
            }
            mRemoteTracePublisherURL = dialog.URL;
            Subscribe(mRemoteTracePublisherURL, null);
        }

        private void UnsubscribeHandler(object pSender, EventArgs pArgs) {
            this.Unsubscribe();

        }
        /// <summary>
        /// Example: if tracing was running, minimizing suspends it, and restoring sets Suspended
        /// back to false, which flushes what arrived meanwhile. If it was already suspended, it
        /// stays suspended after restore.
        /// </summary>
        private void ResizeHandler(object pSender, EventArgs pArgs) {
            if (this.WindowState == FormWindowState.Minimized) {
                if (mWasMinimized)
                    return;
                mWasMinimized = true;
                this.mPreMinimizedState = this.Suspended;
                this.Suspended = true;
            } else {
                if (mWasMinimized) {
                    mWasMinimized = false;
                    this.Suspended = this.mPreMinimizedState;
                }
            }
            UpdateUI();
        }

        /// <summary>
        /// All three toolbar buttons are mapped in InitializeEvents. The handlers receive null
        /// sender and args and do not use them.
        /// </summary>
        private void ToolBarButtonClickedHandler(object pSender, ToolBarButtonClickEventArgs pArgs) {
            EventHandler handler = this.mHandlerMap[pArgs.Button];
            if (handler != null) {
                handler.Invoke(null, null);
            }

        }

        private void TraceSubscriberPublishHandler(object sender, PublishEventArgs e) {
            this.InvokeCaptureTraceMessage(e.TraceMessage);
        }
        private void AutoSizeColumns() {
            mDataGridView.AutoResizeColumns(System.Windows.Forms.DataGridViewAutoSizeColumnsMode.DisplayedCells);
        }


        /// <summary>
        /// mIsDisposing is set before anything is torn down so timer and publish callbacks stop
        /// posting work; the subscription is stopped only if it is active.
        /// </summary>
        protected override void Dispose(bool disposing) {
            mIsDisposing = true;
            if (disposing) {
                if (this.mTraceSubscriber != null && this.mTraceSubscriber.IsSubscribed) {
                    this.mTraceSubscriber.StopSubscription();
                    this.mTraceSubscriber = null;
                    this.mTimer = null;
                }
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls only; event wiring is done in InitializeEvents and grid
        /// columns in InitializeGrid.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TraceViewerForm));
            this.mStatusBar = new System.Windows.Forms.StatusBar();
            this.mMessagePanel = new System.Windows.Forms.StatusBarPanel();
            this.mImageList = new System.Windows.Forms.ImageList(this.components);
            this.mSaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.mOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.mMainMenu = new System.Windows.Forms.MainMenu(this.components);
            this.mViewMenuItem = new System.Windows.Forms.MenuItem();
            this.mSubscribeMenuItem = new System.Windows.Forms.MenuItem();
            this.mUnsubscribeMenuItem = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.mSuspendResumeMenuItem = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.mExitMenuItem = new System.Windows.Forms.MenuItem();
            this.mToolBar = new System.Windows.Forms.ToolBar();
            this.mSubscribeButton = new System.Windows.Forms.ToolBarButton();
            this.mUnsubscribeButton = new System.Windows.Forms.ToolBarButton();
            this.mSuspendResumeButton = new System.Windows.Forms.ToolBarButton();
            this.mBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.mDataGridView = new System.Windows.Forms.DataGridView();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.mMessagePanel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.mBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.mDataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // mStatusBar
            // 
            this.mStatusBar.Location = new System.Drawing.Point(0, 385);
            this.mStatusBar.Name = "mStatusBar";
            this.mStatusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.mMessagePanel});
            this.mStatusBar.ShowPanels = true;
            this.mStatusBar.Size = new System.Drawing.Size(655, 24);
            this.mStatusBar.TabIndex = 2;
            // 
            // mMessagePanel
            // 
            this.mMessagePanel.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.mMessagePanel.Name = "mMessagePanel";
            this.mMessagePanel.Width = 639;
            // 
            // mImageList
            // 
            this.mImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("mImageList.ImageStream")));
            this.mImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.mImageList.Images.SetKeyName(0, "");
            this.mImageList.Images.SetKeyName(1, "");
            this.mImageList.Images.SetKeyName(2, "");
            this.mImageList.Images.SetKeyName(3, "");
            // 
            // mSaveFileDialog
            // 
            this.mSaveFileDialog.DefaultExt = "orm";
            this.mSaveFileDialog.FileName = "Mappings.orm";
            // 
            // mOpenFileDialog
            // 
            this.mOpenFileDialog.ShowHelp = true;
            // 
            // mMainMenu
            // 
            this.mMainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mViewMenuItem});
            // 
            // mViewMenuItem
            // 
            this.mViewMenuItem.Index = 0;
            this.mViewMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mSubscribeMenuItem,
            this.mUnsubscribeMenuItem,
            this.menuItem1,
            this.mSuspendResumeMenuItem,
            this.menuItem5,
            this.mExitMenuItem});
            this.mViewMenuItem.Text = "&View";
            // 
            // mSubscribeMenuItem
            // 
            this.mSubscribeMenuItem.Index = 0;
            this.mSubscribeMenuItem.Text = "&Subscribe to...";
            // 
            // mUnsubscribeMenuItem
            // 
            this.mUnsubscribeMenuItem.Index = 1;
            this.mUnsubscribeMenuItem.Text = "&Unsubscribe";
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 2;
            this.menuItem1.Text = "-";
            // 
            // mSuspendResumeMenuItem
            // 
            this.mSuspendResumeMenuItem.Index = 3;
            this.mSuspendResumeMenuItem.Text = "Suspend &Tracing";
            // 
            // menuItem5
            // 
            this.menuItem5.Index = 4;
            this.menuItem5.Text = "-";
            // 
            // mExitMenuItem
            // 
            this.mExitMenuItem.Index = 5;
            this.mExitMenuItem.Text = "E&xit";
            // 
            // mToolBar
            // 
            this.mToolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.mSubscribeButton,
            this.mUnsubscribeButton,
            this.mSuspendResumeButton});
            this.mToolBar.DropDownArrows = true;
            this.mToolBar.ImageList = this.mImageList;
            this.mToolBar.Location = new System.Drawing.Point(0, 0);
            this.mToolBar.Name = "mToolBar";
            this.mToolBar.ShowToolTips = true;
            this.mToolBar.Size = new System.Drawing.Size(655, 42);
            this.mToolBar.TabIndex = 6;
            // 
            // mSubscribeButton
            // 
            this.mSubscribeButton.ImageIndex = 2;
            this.mSubscribeButton.Name = "mSubscribeButton";
            this.mSubscribeButton.Text = "Subscribe";
            // 
            // mUnsubscribeButton
            // 
            this.mUnsubscribeButton.ImageIndex = 3;
            this.mUnsubscribeButton.Name = "mUnsubscribeButton";
            this.mUnsubscribeButton.Text = "Unsubscribe";
            // 
            // mSuspendResumeButton
            // 
            this.mSuspendResumeButton.ImageIndex = 0;
            this.mSuspendResumeButton.Name = "mSuspendResumeButton";
            this.mSuspendResumeButton.Text = "Suspend";
            // 
            // mDataGridView
            // 
            this.mDataGridView.AutoGenerateColumns = false;
            this.mDataGridView.DataSource = this.mBindingSource;
            this.mDataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mDataGridView.Location = new System.Drawing.Point(0, 42);
            this.mDataGridView.Name = "mDataGridView";
            this.mDataGridView.Size = new System.Drawing.Size(655, 343);
            this.mDataGridView.TabIndex = 7;
            this.mDataGridView.Text = "dataGridView1";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(237, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(207, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Double-click on any row to see more detail";
            // 
            // TraceViewerForm
            // 
            this.ClientSize = new System.Drawing.Size(655, 409);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.mDataGridView);
            this.Controls.Add(this.mToolBar);
            this.Controls.Add(this.mStatusBar);
            this.HelpButton = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Menu = this.mMainMenu;
            this.Name = "TraceViewerForm";
            this.Text = "Trace Viewer";
            ((System.ComponentModel.ISupportInitialize)(this.mMessagePanel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.mBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.mDataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// DataSource to which messages are added.
        /// </summary>
        private class TraceList : BindingList<TraceMessage> {



        }

    }
}
