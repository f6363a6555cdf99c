using System;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// An EntityScalarQueryOperation representing the execution of an EntityScalarQuery asynchronously.
  /// </summary>
  public class EntityScalarQueryOperation : BaseOperation<EntityScalarQueriedEventArgs, EntityScalarQueryOperation> {

    /// <summary>
    /// Creates an EntityScalarQueryOperation.
    /// </summary>
    /// <param name="query">Query to execute asynchronously</param>
    /// <param name="userState">Arbitrary user info to associate with the operation</param>
    /// <param name="callback">Completion notification</param>
    public EntityScalarQueryOperation(IEntityScalarQuery query, object userState, Action<EntityScalarQueryOperation> callback)
      : this(callback, new EntityScalarQueriedEventArgs(query, userState)) {
    }

    /// <summary>
    /// Constructor facilitating testing - not for general use
    /// </summary>
    /// <param name="callback"></param>
    /// <param name="args"></param>
    [Obsolete("For Faking only, not obsolete")]
    internal EntityScalarQueryOperation(Action<EntityScalarQueryOperation> callback, EntityScalarQueriedEventArgs args)
      : base(callback, args) { }

    /// <summary>
    /// The query being executed by this operation.
    /// </summary>
    public IEntityScalarQuery EntityQuery { get { return base.TypedEventArgs.Query; } }

    /// <summary>
    /// The result of the query.
    /// </summary>
    public Object Result { get { return base.TypedEventArgs.Result; } }

    /// <summary>
    /// Whether any data was fetched from server to execute this query.
    /// </summary>
    public bool WasFetched { get { return base.TypedEventArgs.WasFetched; } }

    /// <summary>
    /// The fetch strategy in use for this particular query.
    /// </summary>
    public FetchStrategy ResolvedFetchStrategy { get { return base.TypedEventArgs.ResolvedFetchStrategy; } }
  }

  /// <summary>
  /// An EntityScalarQueryOperation representing the execution of an EntityScalarQuery asynchronously.
  /// </summary>
  /// <typeparam name="T">The result type of the query.</typeparam>
  public class EntityScalarQueryOperation<T> : BaseOperation<EntityScalarQueriedEventArgs<T>, EntityScalarQueryOperation<T>> {

    /// <summary>
    /// Creates an EntityScalarQueryOperation.
    /// </summary>
    /// <param name="query">Query to execute asynchronously</param>
    /// <param name="userState">Arbitrary user info to associate with the operation</param>
    /// <param name="callback">Completion notification</param>
    public EntityScalarQueryOperation(IEntityScalarQuery<T> query, object userState, Action<EntityScalarQueryOperation<T>> callback)
      : this(callback, new EntityScalarQueriedEventArgs<T>(query, userState)) {
    }

    /// <summary>
    /// Constructor facilitating testing - not for general use
    /// </summary>
    /// <param name="callback"></param>
    /// <param name="args"></param>
    [Obsolete("For Faking only, not obsolete")]
    internal EntityScalarQueryOperation(Action<EntityScalarQueryOperation<T>> callback, EntityScalarQueriedEventArgs<T> args)
      : base(callback, args) { }

    /// <summary>
    /// The query being executed by this operation.
    /// </summary>
    public IEntityScalarQuery<T> EntityQuery { get { return base.TypedEventArgs.Query; } }

    /// <summary>
    /// The result of the query.
    /// </summary>
    public T Result { get { return base.TypedEventArgs.Result; } }

    /// <summary>
    /// Whether any data was fetched from server to execute this query.
    /// </summary>
    public bool WasFetched { get { return base.TypedEventArgs.WasFetched; } }

    /// <summary>
    /// The fetch strategy in use for this particular query.
    /// </summary>
    public FetchStrategy ResolvedFetchStrategy { get { return base.TypedEventArgs.ResolvedFetchStrategy; } }
  }
}
