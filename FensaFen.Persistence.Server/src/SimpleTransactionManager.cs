namespace FensaFen.Persistence.Server {

  using System.Data;
  using System.Transactions;

  public class SimpleTransactionManager : ITransactionManager {
    Garvinex.Server.SessionManagement.Session mGarvinexSession;

    /// <summary>
    /// Initializes a new instance of the <see cref="SimpleTransactionManager"/> class.
    /// </summary>
    public SimpleTransactionManager(Garvinex.Server.SessionManagement.Session pGarvinexSession) {
      // Checked here because both save paths pass this session on to every helper.
      if (pGarvinexSession == null) {
        throw new System.ArgumentNullException("pGarvinexSession");
      }
      this.mGarvinexSession = pGarvinexSession;
    }

    /// <summary>
    /// Saves a <see cref="System.Data.DataSet" /> to one or more back-end data sources, using a DTC coordinated
    /// transaction when the save is transactional and DTC use is requested.
    /// </summary>
    /// <returns>
    /// A <see cref="System.Data.DataSet" /> indicating the result of the <c>Save</c> method.
    /// </returns>
    public DataSet Save(PersistenceServer pServer, DataSet pDataSet, SaveOptions pSaveOptions, DataSourceResolver pDataSourceResolver) {
      // If we're running transactional and they haven't specified that they don't want DTC coordinated transactions - then use a
      // TransactionScope for DTC coordinated transactions.
      if (pSaveOptions.IsTransactional && pSaveOptions.TransactionSettings.UseDTC) {
        return SaveWithDTC(pServer, pDataSet, pSaveOptions, pDataSourceResolver);
      } else {
        return SaveWithoutDTC(pServer, pDataSet, pSaveOptions, pDataSourceResolver);
      }
    }

    private DataSet SaveWithDTC(PersistenceServer pServer, DataSet pDataSet, SaveOptions pSaveOptions, DataSourceResolver pDataSourceResolver) {

      TransactionOptions transactionOptions = pSaveOptions.TransactionSettings.ToTransactionOptions();

      // Scope option Required joins an ambient transaction if the caller already has one, so this
      // save becomes part of it rather than committing on its own.
      using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, transactionOptions)) {
        // The DTC path passes true then false: the ambient scope coordinates the work, so the
        // helper should not open local transactions of its own.
        TransactionManagerHelper helper = new TransactionManagerHelper(pServer, pDataSourceResolver, true, false, mGarvinexSession);
        DataSet results = helper.Save(pDataSet, pSaveOptions);

        // Only call Complete if there were no errors. The absence of a call to Complete results in the DTC rolling back its part of the transaction
        if (!helper.AnyErrors(results)) {
          transactionScope.Complete();
        }
        // Returning inside the using still disposes the scope first; disposal is what commits or
        // rolls back, depending on whether Complete was reached.
        return results;
      }
    }

    private DataSet SaveWithoutDTC(PersistenceServer pServer, DataSet pDataSet, SaveOptions pSaveOptions, DataSourceResolver pDataSourceResolver) {
      bool transactional = pSaveOptions.IsTransactional;
      // Without DTC the two transactional flags track IsTransactional, so each data source runs
      // its own local transaction and a failure in one cannot undo another.
      TransactionManagerHelper helper = new TransactionManagerHelper(pServer, pDataSourceResolver, transactional, transactional, mGarvinexSession);
      return helper.Save(pDataSet, pSaveOptions);
    }
  }
}
