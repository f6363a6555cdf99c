using System.Data;
using System.EnterpriseServices;

using FensaFen.Rdb;
using FensaFen.Persistence;

namespace FensaFen.Persistence.Server {
  /// <summary>
  /// A <see cref="ITransactionManager"/> that uses the Microsoft Distributed Transaction Coordinator 
  /// for all transactional save operations. 
  /// </summary>
  [EventTrackingEnabled(true)]
  [Transaction(TransactionOption.Required)]
  [ObjectPooling(true, 5, 20)]
  public class DeclarativeTransactionManager : ServicedComponent, ITransactionManager {

    /// <summary>
    /// This is set once per instance. Instances are not returned to the pool, so each instance
    /// serves only the session it was constructed with.
    /// </summary>
    Garvinex.Server.SessionManagement.Session mGarvinexSession = null;

    /// <summary>
    /// Construction a DeclarativeTransactionManager instance
    /// </summary>
    public DeclarativeTransactionManager(Garvinex.Server.SessionManagement.Session pGarvinexSession) {
      mGarvinexSession = pGarvinexSession;
    }

    /// <summary>
    /// Called by COM+/DTC when determining whether this object should be pooled.
    /// Overridden to return <c>false</c>.
    /// </summary>
    protected override bool CanBePooled() {
      return false;
    }

    /// <summary>
    /// Saves changes to the DataSet.
    /// </summary>
    /// <param name="pServer">The <see cref="PersistenceServer"/>
    /// that created the transaction manager.</param>
    /// <param name="pDataSet">The DataSet to save.</param>
    /// <param name="pSaveOptions">The <see cref="SaveOptions"/> for this save.</param>
    /// <param name="pDataSourceResolver">The <see cref="DataSourceResolver"/> that the PersistenceServer
    /// is using. </param>
    /// <returns>An instance of the DataSet, with the returned changes (if any).</returns>
    public DataSet Save(PersistenceServer pServer, DataSet pDataSet, SaveOptions pSaveOptions,
        DataSourceResolver pDataSourceResolver) {
      // Deactivating on return releases the object after each call, and this makes
      // the transaction vote below take effect at the end of the call.
      ContextUtil.DeactivateOnReturn = true;
      // The vote starts as Abort, so an exception thrown from helper.Save leaves the transaction
      // rolled back. The vote switches to Commit only after a clean result.
      ContextUtil.MyTransactionVote = TransactionVote.Abort;

      TransactionManagerHelper helper = new TransactionManagerHelper(pServer, pDataSourceResolver, pSaveOptions.IsTransactional, false, mGarvinexSession);
      DataSet resultsDataSet = helper.Save(pDataSet, pSaveOptions);
      // Errors reported inside the result set still abort the transaction, even though Save
      // returns normally.
      if (!helper.AnyErrors(resultsDataSet))
        ContextUtil.MyTransactionVote = TransactionVote.Commit;
      return resultsDataSet;
    }

    

  }
}
