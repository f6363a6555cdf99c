/*
 * Runs a callback on a BackgroundWorker behind a modal progress dialog and reports how it ended.
 * The static Start overloads create the form, store the callback and its argument, and block in
 * ShowDialog. The first Activated or Shown event starts the worker, progress updates the bar and
 * status label, and completion sets DialogResult, which closes the dialog. Start then reads the
 * stored completion arguments to decide the result.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace FensaFen.DevTools.Orm{
  public partial class BackgroundWorkerForm : Form {

    #region "Inner types"

    /// <summary>
    /// The callback runs on the worker thread and receives a BackgroundHelper built from the worker
    /// and the DoWork arguments.
    /// </summary>
    public delegate object DoWorkAndReturnCallback(object pArgs, BackgroundHelper pBackgroundHelper);
    public delegate void DoWorkCallback(object pArgs, BackgroundHelper pBackgroundHelper);

    #endregion

    #region "Public static methods"
    
    public static bool Start(string pTitle, DoWorkAndReturnCallback pDelegate, object pDelegateArgs,
      out object pReturnValue) {
      BackgroundWorkerForm bgForm = new BackgroundWorkerForm();
      bgForm.mDelegateWithReturn = pDelegate;
      bgForm.mDelegateArgs = pDelegateArgs;
      bgForm.Text = pTitle;
      bgForm.ShowDialog();
      RunWorkerCompletedEventArgs args = bgForm.mCompletedArgs;
      // Null completion arguments mean the dialog closed before the worker finished, as after
      // Cancel, so false is returned with no value. A worker exception is rethrown here on the
      // caller's thread.
      if(args == null) {
        pReturnValue = null;
        return false;
      }
      if(args.Error != null) 
        throw args.Error;
      pReturnValue = args.Cancelled ? null : args.Result;
      return !(args.Cancelled);
    }

    public static bool Start(string pTitle, DoWorkCallback pDelegate, object pDelegateArgs) {
      BackgroundWorkerForm bgForm = new BackgroundWorkerForm();
      bgForm.mDelegate = pDelegate;
      bgForm.mDelegateArgs = pDelegateArgs;
      bgForm.Text = pTitle;
      bgForm.ShowDialog();
      RunWorkerCompletedEventArgs args = bgForm.mCompletedArgs;
      if(args == null) {
        return false;
      }
      // Unlike the returning overload, this one turns a worker exception into false instead of
      // rethrowing it.
      if(args.Error != null)
        return false;
      return !(args.Cancelled);
    }
    #endregion

    private BackgroundWorkerForm() {
      InitializeComponent();
      mBackgroundWorker.ProgressChanged += OnProgressChanged;
      mBackgroundWorker.RunWorkerCompleted += OnCompleted;
      mBackgroundWorker.DoWork += OnDoWork;
      mCancelButton.Click += OnCancel;
    }

    protected override void OnActivated(EventArgs e) {
      base.OnActivated(e);
      // Activated can fire many times, for example each time the dialog regains focus. The flag
      // shared with OnShown makes sure the worker starts only once.
      if(mAlreadyRunning) return;
      mAlreadyRunning = true;
      mBackgroundWorker.RunWorkerAsync();
    }

    // Where no window manager activates the dialog (X11 without one, as under Xvfb), being shown
    // starts the work instead.
    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      if(mAlreadyRunning) return;
      mAlreadyRunning = true;
      mBackgroundWorker.RunWorkerAsync();
    }

    private void OnDoWork(object pSender, DoWorkEventArgs pDoWorkArgs) {
      BackgroundWorker worker = pSender as BackgroundWorker;
      pDoWorkArgs.Result = null;
      BackgroundHelper helper = new BackgroundHelper(worker, pDoWorkArgs);
      // Each Start overload sets exactly one of the two callbacks, and the void callback is
      // checked first.
      if(mDelegate != null) {
        mDelegate(mDelegateArgs, helper);
      } else {
        pDoWorkArgs.Result = mDelegateWithReturn(mDelegateArgs, helper);
      }
    }

    private void OnProgressChanged(object sender, ProgressChangedEventArgs pProgressArgs) {
      int progressPercentage = pProgressArgs.ProgressPercentage;
      // Zero or negative percentages hide the bar. The status text changes only when UserState is
      // a string.
      if(progressPercentage <= 0) {
        mProgressBar.Visible = false;
      } else {
        mProgressBar.Visible = true;
        mProgressBar.Value = progressPercentage;
      } 
      string userState = pProgressArgs.UserState as string;
      if(userState != null) {
        mStatusLabel.Text = userState;
      }
    }

    private void OnCompleted(object sender, RunWorkerCompletedEventArgs pCompletedArgs) {
      if(pCompletedArgs.Cancelled) {
        this.DialogResult = DialogResult.Cancel;
      } else {
        this.DialogResult = DialogResult.OK;
      }
      mCompletedArgs = pCompletedArgs;
    }

    private void OnCancel(object sender, EventArgs e) {
      // Cancellation is only requested here. Setting DialogResult closes the modal dialog at once,
      // without waiting for the worker to stop.
      mBackgroundWorker.CancelAsync();
      mCancelButton.Enabled = false;
      this.DialogResult = DialogResult.Cancel;
    }

    private DoWorkCallback mDelegate;
    private DoWorkAndReturnCallback mDelegateWithReturn;
    private object mDelegateArgs;
    private RunWorkerCompletedEventArgs mCompletedArgs;
    private bool mAlreadyRunning;
  }
}
