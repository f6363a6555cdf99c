/*
 * Runs a Downloader on a worker thread while showing progress, then reports the outcome through
 * DialogResult and Message. The progress bar's maximum comes from TotalFiles at construction, and
 * each FileProcessed event from the worker advances it by one step on the UI thread. The thread
 * starts the first time the form is activated. When the download ends, the form closes with OK on
 * success, or with Cancel and the exception text kept in Message.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace FensaFen.UI.WinForms.Deployment {
  /// <summary>
  /// Shows progress when downloading application files
  /// </summary>
  internal class DownloadingDialog : System.Windows.Forms.Form {
    private Label mLabel;
    private System.Windows.Forms.ProgressBar mProgressBar;
    private System.Windows.Forms.Button mCancelButton;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    private Downloader mDownloader;
    private Thread mDownloadThread;
    private bool mDownloadSuccessful;
    private string mMessage;

    public DownloadingDialog(Downloader pDownloader) {
      InitializeComponent();
      mDownloader = pDownloader;
      mDownloader.FileProcessed += new FileProcessedEventHandler(FileProcessedHandler);
      mProgressBar.Minimum = 0;
      // Reading TotalFiles lists the remote folder on first access, so building the dialog already
      // makes a network request.
      mProgressBar.Maximum = mDownloader.TotalFiles;
      mProgressBar.Step = 1;
      mProgressBar.Value = 0;
      mCancelButton.Click += new EventHandler(CancelButtonClickHandler);
    }

    public string Message {
      get { return mMessage; }
    }

    protected override void OnActivated(EventArgs pArgs) {
      base.OnActivated (pArgs);
      // Activation recurs whenever the window regains focus; this check keeps it to a single
      // download thread.
      if (mDownloadThread!=null) return;
      mDownloadThread = new Thread(new ThreadStart(Download));
      mDownloadThread.Start();
    }

    private void Download() {
      try {
        mDownloader.Download();
        mDownloadSuccessful = true;
      } catch(Exception pException) {
        mMessage = pException.Message;
        mDownloadSuccessful = false;
      }
      // Runs the handler on the UI thread, where DialogResult and Close must be called.
      Invoke(new EventHandler(DownloadFinishedHandler));
    }

    void DownloadFinishedHandler(object pSender, EventArgs pArgs) {
      if (mDownloadSuccessful) {
        DialogResult = DialogResult.OK;
      } else {
        DialogResult = DialogResult.Cancel;
      }
      Close();
    }

    void FileProcessedHandler() {
      // The event fires on the worker thread, so PerformStep is marshalled through Invoke, which
      // blocks until the step runs.
      Invoke(new MethodInvoker(mProgressBar.PerformStep));
      Thread.Sleep(50);
    }

    /// <summary>
    /// Message stays null here, so the caller shows only its own cancel notice.
    /// </summary>
    void CancelButtonClickHandler(object pSender, EventArgs pArgs) {
      mDownloadThread.Abort();
      DialogResult = DialogResult.Cancel;
      Close();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.mLabel = new System.Windows.Forms.Label();
      this.mProgressBar = new System.Windows.Forms.ProgressBar();
      this.mCancelButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // mLabel
      // 
      this.mLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right;
      this.mLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.mLabel.Location = new System.Drawing.Point(16, 8);
      this.mLabel.Name = "mLabel";
      this.mLabel.Size = new System.Drawing.Size(216, 20);
      this.mLabel.TabIndex = 0;
      this.mLabel.Text = "Downloading files - Please wait";
      this.mLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // mProgressBar
      // 
      this.mProgressBar.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right;
      this.mProgressBar.Location = new System.Drawing.Point(16, 40);
      this.mProgressBar.Name = "mProgressBar";
      this.mProgressBar.Size = new System.Drawing.Size(216, 16);
      this.mProgressBar.TabIndex = 1;
      // 
      // mCancelButton
      // 
      this.mCancelButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
      this.mCancelButton.Location = new System.Drawing.Point(88, 72);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.TabIndex = 2;
      this.mCancelButton.Text = "Cancel";
      // 
      // DownloadingDialog
      // 
      this.ClientSize = new System.Drawing.Size(250, 106);
      this.ControlBox = false;
      this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                  this.mCancelButton,
                                                                  this.mProgressBar,
                                                                  this.mLabel});
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.Name = "DownloadingDialog";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Downloading";
      this.ResumeLayout(false);

    }
    #endregion

  }
}
