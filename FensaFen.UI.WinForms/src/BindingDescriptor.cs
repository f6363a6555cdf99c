using System;
using System.ComponentModel;
using System.Windows.Forms;

using FensaFen.Util;

namespace FensaFen.UI.WinForms {
  ///<summary>
  /// NOT Documented
  ///</summary>
  public abstract class BindingDescriptor : IDisposable {

    #region Instance Fields

    private ViewDescriptor mViewDescriptor;
    private DataSourceUpdateMode mDataSourceUpdateMode;

    private bool mCancelEditOnError;

    private bool mSuspendRefresh;
    private bool mNeedsRefreshing;

    #endregion

    #region Events
    ///<summary>
    /// NOT Documented
    ///</summary>
    public event EventHandler Refreshed;
    ///<summary>
    /// NOT Documented
    ///</summary>
    public event EventHandler<BindingErrorEventArgs> Error;
    #endregion

    #region Properties
    ///<summary>
    /// NOT Documented
    ///</summary>
    public ViewDescriptor ViewDescriptor { get { return mViewDescriptor; } }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public DataSourceUpdateMode DataSourceUpdateMode {
      get { return mDataSourceUpdateMode; }
      set {
        // Assigning the current mode is a no-op, so no refresh runs.
        if (mDataSourceUpdateMode == value) return;
        mDataSourceUpdateMode = value;
        Refresh();
      }
    }

    /// <summary>
    /// Gets or sets a converter associated with this item through its ViewDescriptor
    /// </summary>
    [DefaultValue(null)]
    public IDataConverter DataConverter {
      get { return ViewDescriptor.DataConverter; }
      set {
        if (ViewDescriptor.DataConverter == value) return;
        // The handler moves from the outgoing converter to the incoming one, so only the current
        // converter's changes trigger a refresh.
        ViewDescriptor.DataConverter.PropertyChanged -= RefreshHandler;
        ViewDescriptor.DataConverter = value;
        ViewDescriptor.DataConverter.PropertyChanged += RefreshHandler;
      }
    }

    /// <summary>
    /// Marks whether the bound control should lose its value when there is an error.
    /// </summary>
    public bool CancelEditOnError { get { return mCancelEditOnError; } 
      set { mCancelEditOnError = value; }
    }

    #endregion
    #region CTors
    ///<summary>
    /// NOT Documented
    ///</summary>
    public BindingDescriptor(ViewDescriptor pViewDescriptor) : this(pViewDescriptor, DataSourceUpdateMode.OnValidation) {}
    ///<summary>
    /// NOT Documented
    ///</summary>
    public BindingDescriptor(ViewDescriptor pViewDescriptor, DataSourceUpdateMode pDataSourceUpdateMode) {
      if (pViewDescriptor == null) throw new ArgumentNullException();
      mViewDescriptor = pViewDescriptor;
      // Changes on the view descriptor or its converter refresh this binding. Dispose removes both
      // handlers.
      mViewDescriptor.PropertyChanged += RefreshHandler;
      mViewDescriptor.DataConverter.PropertyChanged += RefreshHandler;
      mDataSourceUpdateMode = pDataSourceUpdateMode;
    }
    #endregion
    #region Public methods
    ///<summary>
    /// NOT Documented
    ///</summary>
    public void SuspendRefresh() {
      // Suspending clears any pending flag, so only refreshes requested after this call are
      // replayed on resume.
      mSuspendRefresh = true;
      mNeedsRefreshing = false;
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public void ResumeRefresh() {
      mSuspendRefresh = false;
      // However many refreshes were requested while suspended, at most one runs here.
      if (mNeedsRefreshing) {
        Refresh();
        mNeedsRefreshing = false;
      }
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public void Refresh() {
      // While suspended, this only records that a refresh is owed. Neither RefreshCore nor
      // Refreshed runs.
      if (mSuspendRefresh) {
        mNeedsRefreshing = true;
        return;
      }
      RefreshCore();
      if (Refreshed != null)
        Refreshed(this, EventArgs.Empty);

    }
    #endregion

    ///<summary>
    /// NOT Documented
    ///</summary>
    protected abstract void RefreshCore();
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected internal virtual void OnError(BindingErrorEventArgs pArgs) {
      if (Error != null) Error(this, pArgs);
    }

    #region private methods

    private void RefreshHandler(object pSender, PropertyChangedEventArgs pArgs) {
      Refresh();
    }

    #endregion
    #region IDisposable Members
    ///<summary>
    /// NOT Documented
    ///</summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected virtual void Dispose(bool pDisposing) {
      try {
        // Unhooking stops at the first null link. The catch means disposal never throws.
        if (ViewDescriptor == null) return;
        ViewDescriptor.PropertyChanged -= RefreshHandler;
        if (ViewDescriptor.DataConverter == null) return;
        ViewDescriptor.DataConverter.PropertyChanged -= RefreshHandler;
      } catch {}
    }
    #endregion
  }

}
