using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// EventArgs that can be passed via events rasied by EntityManager whenever a query is made.
  /// </summary>
  /// <typeparam name="T">Type of query results.</typeparam>
  public class EntityScalarQueriedEventArgs<T> : BaseEntityQueriedEventArgs<T> {
    /// <summary>
    /// Construct an instance with a Query and userState.
    /// </summary>
    /// <param name="query">IEntityQuery associated with query.</param>
    /// <param name="userState">User supplied optional value.</param>
    public EntityScalarQueriedEventArgs(IEntityScalarQuery<T> query, object userState)
      : base(query, userState) {
    }

    #region internal

    /// <summary>
    /// Construct an instance with a Query results and userState.
    /// </summary>
    /// <param name="workState">IEntityQuery results.</param>
    /// <param name="userState">User supplied optional value.</param>
    internal EntityScalarQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }


    /// <summary>
    /// Builds an untyped copy that shares this instance's work state, user state and finder, so
    /// untyped handlers read the same outcome without querying again.
    /// </summary>
    internal EntityQueriedEventArgs ToUntypedEventArgs() {
      var untyped =  new EntityQueriedEventArgs(WorkState, UserState);
      untyped.IThis.Finder = this.IThis.Finder;
      return untyped;
    }
    #endregion


    /// <summary>
    /// Returns query that started the async operation.
    /// </summary>
    public IEntityScalarQuery<T> Query {
      // The cast holds because the public constructor only takes an IEntityScalarQuery<T>.
      get { return (IEntityScalarQuery<T>) UntypedQuery; }
    }

    /// <summary>
    /// Property representing single result of scalar query.
    /// Equivalent to query.Execute().
    /// </summary>
    public T Result {
      // A stored error is rethrown on every read, so callers must check HasError before touching
      // Result.
      get {
        if (HasError) {
          throw Error;
        }
        var result = IThis.Finder.Result;
        // A null result becomes default(T) unless the query asked for a NullEntity, in which case
        // the EntityManager supplies the null entity for T.
        if (result == null) {
          if (!ReturnNullEntity) {
            return default(T);
          } else {
            return (T)Query.EntityManager.GetNullEntity(typeof(T));
          }
        } else {
          return  (T)result;
        }
      }
      // Result is read-only in practice; any attempt to assign it throws.
      internal set {
        throw new NotImplementedException();
      }
    }

    private bool ReturnNullEntity {
      get {
        // The cast assumes the query is the concrete EntityScalarQuery<T>; any other
        // IEntityScalarQuery<T> makes this throw InvalidCastException.
        return ((EntityScalarQuery<T>) Query).ReturnNullEntity;
      }
    }
  }
}
