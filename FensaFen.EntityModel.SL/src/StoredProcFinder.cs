/*
 * Runs a stored procedure query through EntityManager.ExecuteFetch, passing this finder. The query
 * given to the constructor serves as ServerQuery, and each read of ServerQuerySurrogate wraps it
 * in a new StoredProcQuerySurrogate.
 */
using System;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  internal class StoredProcFinder : AbstractEntityFinder {

    public StoredProcFinder(EntityManager manager, StoredProcQuery query) {
      Initialize(manager, query);
    }

    public override IEntityQuerySurrogate ServerQuerySurrogate {
      get { return new StoredProcQuerySurrogate((StoredProcQuery)ServerQuery); }
    }

    public override IEntityQuery ServerQuery {
      get { return this.Query; }
    }

    #region overrides

    public override void Execute() {
      this.EntityManager.ExecuteFetch(this);
    }

    public override void ExecuteFind(Guid queryGuid) {
      throw new Exception("The method or operation is not implemented.");
    }
    #endregion

  }
}
