using System;
namespace FensaFen.EntityModel {

  /// <summary>
  /// Encapsulates the eventual result and actions performed by 
  /// an asynchronous scalar query represented by an IEntityScalarQuery&lt;T&gt;.
  /// </summary>
  /// <typeparam name="T">The type of result to be returned by the query</typeparam>
  /// <example>
  /// <code language="CS">
  /// var query = new EntityQuery&lt;Order&gt;();
  /// var countQuery = query.Count();
  /// var op = em1.ExecuteScalarAsync(query, delegate(EntityQueryOperation q) {
  ///               var newResults = q.Results;
  ///             });
  /// </code>
  /// </example>
  public class EntityScalarQueryOperation<T> : BaseOperation<EntityScalarQueriedEventArgs<T>, EntityScalarQueryOperation<T>> {


    /// <summary>
    /// Construct an instance with a specified query, callback and userState
    /// </summary>
    /// <param name="query">IEntityQuery identifying query to be executed asynchronously.</param>
    /// <param name="userState">Optional value that can be used to distinguish this query from others.</param>
    /// <param name="callback">Delegate to be called when asynchronous query has completed.</param>
    public EntityScalarQueryOperation(IEntityScalarQuery<T> query, object userState, Action<EntityScalarQueryOperation<T>> callback)
      : this(callback, new EntityScalarQueriedEventArgs<T>(query, userState)) {
    }

    [Obsolete("For Faking only, not obsolete")]
    internal EntityScalarQueryOperation(Action<EntityScalarQueryOperation<T>> callback, EntityScalarQueriedEventArgs<T> args)
      : base(callback, args) {

    } 

    /// <summary>
    /// Returns the IEntityScalarQuery&lt;T&gt; associated with this scalar query operation.
    /// </summary>
    public IEntityScalarQuery<T> EntityQuery {
      get { return TypedEventArgs.Query; }
    }

    /// <summary>
    /// Returns the results of the scalar query.   Equivalent to EntityQuery.Execute().
    /// </summary>
    public T Result {
      get { return TypedEventArgs.Result; }
    }

    /// <summary>
    /// Returns whether this scalar query operation was from the entity cache.
    /// </summary>
    public bool WasFetched {
      get {
        return TypedEventArgs.WasFetched;
      }
    }

    /// <summary>
    /// Returns the fetch strategy for this query operation.
    /// </summary>
    public FetchStrategy ResolvedFetchStrategy {
      get {
        return TypedEventArgs.ResolvedFetchStrategy;
      }
    }

  }
}
