namespace FensaFen.UI.WinForms.PlatformControls {
  partial class TraceViewerForm {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
      mIsDisposing = true;
      if (disposing) {
        if (mTraceSubscriber != null && mTraceSubscriber.IsSubscribed) {
          mTraceSubscriber.StopSubscription();
          mTraceSubscriber = null;
          mTimer = null;
        }
        if (components != null) components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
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
      this.mMessagePanel.Width = 638;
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

    #endregion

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
  }
}
