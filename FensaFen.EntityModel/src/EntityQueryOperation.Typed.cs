/*
 * Represents a typed asynchronous entity query. The public constructor packs the query and user
 * state into EntityQueriedEventArgs<T> and passes them, with the callback, to BaseOperation. Every
 * property reads straight from TypedEventArgs, so it returns whatever the args hold at the moment
 * it is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FensaFen.EntityModel {
  public class EntityQueryOperation<T> : BaseOperation<EntityQueriedEventArgs<T>, EntityQueryOperation<T>>  {
    public EntityQueryOperation(IEntityQuery<T> query, object userState, System.Action<EntityQueryOperation<T>> callback)
      : this(callback, new EntityQueriedEventArgs<T>(query, userState)) {
    }

    /// <summary>
    /// The Obsolete mark only produces a compiler warning. It flags this constructor, which accepts
    /// prebuilt event args in place of a query.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal EntityQueryOperation(System.Action<EntityQueryOperation<T>> callback, EntityQueriedEventArgs<T> args) : base(callback, args) {
    }

    public IEntityQuery<T> EntityQuery {
      get { return TypedEventArgs.Query; }
    }

    public IEnumerable<T> Results {
      get { return TypedEventArgs.Results; }
    }

    public IList<object> ChangedEntities {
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
