/*
 * Runs an EntitySaveExecutor save, wrapped in a TransactionScope when the save options ask for
 * one. That scope is committed only if the save recorded no exception.
 */
using System;
using System.Transactions;

namespace FensaFen.EntityModel.Server {
  class EntitySaveTransactionManager {

    public SaveWorkState Save(IEntityServer entityServer, SaveWorkState workState) {
      return SaveWithTransaction(entityServer, workState);
    }

    private SaveWorkState SaveWithTransaction(IEntityServer entityServer, SaveWorkState workState) {

      var saveExecutor = new EntitySaveExecutor();

      var transactionSettings = workState.SaveOptions.TransactionSettings;

      // use ts default or values in saveOptions TransactionOptions
      var txnOptions = transactionSettings.ToTransactionOptions();

      var useTransactionScope = transactionSettings.UseTransactionScope;

      if (useTransactionScope) {
        // Required joins an ambient transaction if one exists, or else starts a new one.
        var transactionScope = new TransactionScope(TransactionScopeOption.Required, txnOptions);
        using (transactionScope) {
          workState = saveExecutor.Save(entityServer, workState);
          // Without Complete, disposing the scope rolls the save back. The id fixup is unaffected
          // because it ran in its own RequiresNew scope.
          if (workState.Exception == null) {
            transactionScope.Complete();
          }
        }
      } else {
        workState = saveExecutor.Save(entityServer, workState);
      }

      return workState;
    }
  }
}
