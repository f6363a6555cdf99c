using System.Collections.Generic;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event args for the results of a scalar query
  /// </summary>
  /// <seealso cref="FensaFen.EntityModel.BaseEntityQueriedEventArgs{T}" />
  /// <seealso cref="FensaFen.EntityModel.BaseOperation{FensaFen.EntityModel.EntityScalarQueriedEventArgs}" />
  public class EntityScalarQueriedEventArgs : BaseEntityQueriedEventArgs<System.Collections.IEnumerable> {
    /// <summary>
    /// Constructor
    /// </summary>
    public EntityScalarQueriedEventArgs(IEntityScalarQuery query, object userState) : 
      base(query, userState) { }

    /// <summary>
    /// This overload is built from a work state and has no query, so reading Query on it returns
    /// null.
    /// </summary>
    internal EntityScalarQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState) : 
      base(workState, userState) { }

    /// <summary>
    /// Gets the scalar query.
    /// </summary>
    /// <value>
    /// The query.
    /// </value>
    public IEntityScalarQuery Query {
      get { return (IEntityScalarQuery) UntypedQuery; }
    }

    /// <summary>
    /// Gets the result.
    /// </summary>
    /// <value>
    /// The result.
    /// </value>
    public object Result {
      get {
        // Reading Result rethrows a stored error rather than returning a value.
        if (HasError) throw Error;
        var r = IThis.Finder.Result;
        if (r == null) {
          // A null result becomes either the manager's null entity or the default value of the
          // element type, for example 0 for an int count.
          return ReturnNullEntity ? Query.EntityManager.GetNullEntity(Query.ElementType) : TypeFns.GetDefaultValue(Query.ElementType);
        }
        return r;
      }
    }

    private bool ReturnNullEntity {
      get { return Query.ReturnNullEntity; }
    }
  }
}
