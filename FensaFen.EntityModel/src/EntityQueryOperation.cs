/*
 * Represents an untyped asynchronous entity query, built like the generic version: the query and
 * user state go into EntityQueriedEventArgs, and each property reads back from those args.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel
{
  public class EntityQueryOperation : BaseOperation<EntityQueriedEventArgs, EntityQueryOperation>
  {
    public EntityQueryOperation(IEntityQuery query, object userState, System.Action<EntityQueryOperation> callback)
      :this(callback, new EntityQueriedEventArgs(query, userState)) {
    }

    [Obsolete("For Faking only, not obsolete")]
    internal EntityQueryOperation(System.Action<EntityQueryOperation> callback, EntityQueriedEventArgs args)
      : base(callback, args) {
    }


    public IEntityQuery EntityQuery {
      get { return TypedEventArgs.Query; }
    }

    public IEnumerable Results {
      get { return TypedEventArgs.Results; }
    }

    /// <summary>
    /// Completes the operation directly with supplied results. IsCompleted and the results are set
    /// before OnCompleted runs, so completion logic that reads the args already finds the final
    /// state.
    /// </summary>
    internal void ForceResults(IEnumerable results) {
      TypedEventArgs.IsCompleted = true;
      TypedEventArgs.SetResults(results);
      this.OnCompleted();
    }

    public IList<Object> ChangedEntities {
      get { return TypedEventArgs.ChangedEntities; }
    }

    public bool WasFetched {
      get { return TypedEventArgs.WasFetched; }
    }

    public FetchStrategy ResolvedFetchStrategy {
      get { return TypedEventArgs.ResolvedFetchStrategy; }
    }
  }
}
