namespace FensaFen.Persistence {
  using System;

  /// <summary>EventArgs for PersistenceServerSaved event</summary>
  public class PersistenceServerSavedEventArgs : EventArgs {
    private PersistenceManager mPersistenceManager;
    private Object mContext;
    private bool mSaveSuccessful;
    private Exception mSaveException;

    /// <summary>PersistenceManager that sent the save request</summary>
    public PersistenceManager PersistenceManager {
      get { return this.mPersistenceManager; }
    }

    /// <summary>The context appended to the associated PersistenceManager.SaveChanges call, if any</summary>
    public Object Context {
      get { return this.mContext; }
      set { this.mContext = value; }
    }

    ///<summary>Save succeeded</summary>
    public bool SaveSuccessful {
      get { return this.mSaveSuccessful; }
    }

    ///<summary>Save failure exception passed back from the server</summary>
    public Exception SaveException {
      get { return this.mSaveException; }
    }

    /// <summary><c>PersistenceServerSavedEventArgs</c> constructor</summary>
    /// <param name="pManager">The PersistenceManager that sent the save request</param>
    /// <param name="pContext">The context appended to the PersistenceManager.SaveChanges call</param>
    public PersistenceServerSavedEventArgs(PersistenceManager pManager, Object pContext) {
      this.mContext = pContext;
      this.mPersistenceManager = pManager;
      // Success is read from the manager's DataSet when these args are built, so they must be
      // created after the save results are in place. Later DataSet changes are not reflected here.
      this.mSaveSuccessful = !this.mPersistenceManager.DataSet.HasErrors;
      // The server failure is looked up in ExtendedProperties using the Exception type as key.
      // When no entry is present, the value is null.
      this.mSaveException = (Exception)this.mPersistenceManager.DataSet.ExtendedProperties[typeof(Exception)];
    }
  }
}
