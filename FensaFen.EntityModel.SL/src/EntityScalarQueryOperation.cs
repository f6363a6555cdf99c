using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Class to track the asynchronous results of a scalar query
  /// </summary>
  /// <seealso cref="FensaFen.EntityModel.BaseOperation{FensaFen.EntityModel.EntityScalarQueriedEventArgs}" />
  public class EntityScalarQueryOperation : BaseOperation<EntityScalarQueriedEventArgs, EntityScalarQueryOperation> {
    /// <summary>
    /// Constructor
    /// </summary>
    public EntityScalarQueryOperation(IEntityScalarQuery query, object userState, Action<EntityScalarQueryOperation> callback)
      : this(callback, new EntityScalarQueriedEventArgs(query, userState)) { }

    /// <summary>
    /// This overload accepts ready-made args so that a fake can be built; the attribute only marks
    /// it that way.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal EntityScalarQueryOperation(Action<EntityScalarQueryOperation> callback, EntityScalarQueriedEventArgs args)
      : base(callback, args) {}

    /// <summary>
    /// Gets the scalar query of the operation.
    /// </summary>
    /// <value>
    /// The query.
    /// </value>
    public IEntityScalarQuery EntityQuery { get { return TypedEventArgs.Query; } }

    /// <summary>
    /// Gets the result of a scalar query.
    /// </summary>
    /// <value>
    /// The result.
    /// </value>
    public object Result { get { return TypedEventArgs.Result; } }

    /// <summary>
    /// Checks whether or not the query is sent to the server.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if this instance was fetched; otherwise, <c>false</c>.
    /// </value>
    public bool WasFetched { get { return TypedEventArgs.WasFetched; } }

    /// <summary>
    /// Gets the resolved FetchStrategy for this query.
    /// </summary>
    /// <value>
    /// The resolved fetch strategy.
    /// </value>
    public FetchStrategy ResolvedFetchStrategy { get { return TypedEventArgs.ResolvedFetchStrategy; } }
  }
}
