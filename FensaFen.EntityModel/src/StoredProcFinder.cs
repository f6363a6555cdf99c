/*
 * Runs stored procedure queries. The query it was built with also serves as the server query,
 * wrapped in a StoredProcQuerySurrogate when sent to the server. Execute passes this finder to the
 * EntityManager's fetch.
 */
using System;

using System.Linq.Expressions;

using FensaFen.Core;
namespace FensaFen.EntityModel
{
  internal class StoredProcFinder : AbstractEntityFinder {

    public StoredProcFinder(EntityManager manager, StoredProcQuery query) {
      Initialize(manager, query);
    }

    public override IEntityQuerySurrogate ServerQuerySurrogate
    {
      get { return new StoredProcQuerySurrogate((StoredProcQuery)ServerQuery); }
    }

    public override IEntityQuery ServerQuery {
      get {
        return Query;
      }
    }

    public override void Execute() {
      EntityManager.ExecuteFetch(this);

    }
    public override void ExecuteFind(Guid queryGuid)
    {
      throw new Exception("The method or operation is not implemented.");
    }
  }

}
