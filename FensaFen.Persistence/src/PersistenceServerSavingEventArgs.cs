using System;

namespace FensaFen.Persistence {
  /// <summary>EventArgs for PersistenceServerSaving event</summary>
  public class PersistenceServerSavingEventArgs : EventArgs {
    private PersistenceManager mPersistenceManager;
    private Object mContext;

    /// <summary>PersistenceManager that sent the save request</summary>
    public PersistenceManager PersistenceManager {
      get { return this.mPersistenceManager; }
    }

    /// <summary>The context appended to the associated PersistenceManager.SaveChanges call, if any</summary>
    public Object Context {
      get { return this.mContext; }
      set { this.mContext = value; }
    }

    /// <summary><c>PersistenceServerSavingEventArgs</c> constructor</summary>
    /// <param name="pPersistenceManager">The PersistenceManager that sent the save request</param>
    /// <param name="pContext">The context appended to the PersistenceManager.SaveChanges call</param>
    public PersistenceServerSavingEventArgs(PersistenceManager pPersistenceManager, Object pContext) {
      this.mPersistenceManager = pPersistenceManager;
      // Context has a setter, so a Saving handler can replace the value passed to SaveChanges.
      this.mContext = pContext;
    }
  }
}
