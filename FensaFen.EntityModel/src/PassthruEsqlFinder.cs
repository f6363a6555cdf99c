using System;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.EntityModel;
using FensaFen.Linq;


namespace FensaFen.EntityModel {
  internal class PassthruEsqlFinder : AbstractEntityFinder {


    public PassthruEsqlFinder(EntityManager manager, PassthruEsqlQuery query) {
      this.Initialize(manager, query);
    }

    public override IEntityQuerySurrogate ServerQuerySurrogate {
      // The server receives a serializable surrogate of the query, not the query itself.
      get { return new PassthruEsqlQuerySurrogate((PassthruEsqlQuery)this.ServerQuery); }
    }

    public override IEntityQuery ServerQuery {
      get { return this.Query; }
    }

    /// <summary>
    /// Executes the query using the metadata-defined policies for the root entity type and whatever option are sent.
    /// </summary>
    public override void Execute() {
      this.EntityManager.ExecuteFetch(this);
    }

    public override void ExecuteFind(Guid queryGuid) {
      // This finder runs only through Execute. ExecuteFind always throws.
      throw new Exception("The method or operation is not implemented.");
    }



  }
} 
