using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Encapsulates the arguments for a Querying event.
  /// </summary>
  public class EntityQueryingEventArgs : CancelEventArgs {
    /// <summary>
    /// Initializes a new instance of the <see cref="T:EntityQueryingEventArgs"/> class.
    /// </summary>
    /// <param name="query">The entity query.</param>
    public EntityQueryingEventArgs(IEntityQuery query) {
      Query = query;
    }
    /// <summary>
    /// Gets the query for which the ExecuteQuery was called.
    /// </summary>
    public IEntityQuery Query { get; set; }
  }

  /// <summary>
  /// This is the base class for all the typed/untyped versions of EntityQueriedEventArgs
  /// and EntityScalarQueriedEventArgs. It does not define a Result because the derived
  /// classes will return a non-common type of Result. 
  /// </summary>
  public abstract class BaseEntityQueriedEventArgs<T> : AsyncEventArgs<T>, IEntityQueriedEventArgs {
    private IEntityQuery _query;
    private IList<object> _changedEntities;

    /// <summary>
    /// Creates a new instance specifying the query and userState.
    /// </summary>
    /// <param name="query">The entity query.</param>
    /// <param name="userState">A userState to be passed to the async caller. May be null.</param>
    protected BaseEntityQueriedEventArgs(IEntityQuery query, object userState)
      : base(userState) {
      _query = query;
    }

    /// <summary>
    /// Creates a new instance specifying the userState.
    /// </summary>
    /// <param name="userState">A userState to be passed to the async caller. May be null.</param>
    protected BaseEntityQueriedEventArgs(object userState)
      : base(userState) {
    }

    /// <summary>
    /// Restricted constructor used by derived classes ToSyncEventArgs functions. This is used
    /// when we need to get around the restricted constructor on AsyncEventArgs.
    /// </summary>
    protected BaseEntityQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }

    /// <summary>
    /// Gives access to the explicitly implemented interface members, such as Finder, without
    /// casting at each use.
    /// </summary>
    internal IEntityQueriedEventArgs IThis {
      get { return this; }
    }

    /// <summary>
    /// If no entity changes  were made this returns an empty list. 
    /// </summary>
    public IList<object> ChangedEntities {
      get {
        // When an error is stored, it is rethrown on access instead of returning partial data.
        if (HasError) throw Error;
        if (_changedEntities == null) {
          // An IList<object> from the finder is reused as is; any other sequence is copied once
          // and cached in _changedEntities.
          if (IThis.Finder.ChangedObjects is IList<object>) {
            _changedEntities = (IList<object>)IThis.Finder.ChangedObjects;
          } else if (IThis.Finder.ChangedObjects == null) {
            _changedEntities = new List<object>().ToList();
          } else {
            _changedEntities = IThis.Finder.ChangedObjects.Cast<object>().ToList();
          }
        }
        return _changedEntities;
      }
    }

    /// <summary>
    /// Whether an EntityServer query was actually made for this query.  This value will
    /// be false if <c>FetchStrategy</c> was FromEntityManager,
    /// or if FetchStrategy was CacheOrServer but an entity matching the key already
    /// existed in the EntityManager's cache.
    /// </summary>
    public bool WasFetched {
      get { return IThis.Finder.WasFetched; }
    }

    /// <summary>
    /// The resolved version of the query's fetchStrategy.
    /// </summary>
    public FetchStrategy ResolvedFetchStrategy {
      get { return IThis.Finder.ResolvedFetchStrategy; }
    }

    /// <summary>
    /// The query, taken from the finder when none was supplied.
    /// </summary>
    protected IEntityQuery UntypedQuery
    {
      get
      {
        // A query passed to the constructor wins; otherwise the finder's query is used, and it is
        // read again on each call while _query stays null.
        if (_query != null) {
          return _query;
        } else {
          return IThis.Finder.Query;
        }
      }
      set { _query = value; }
    }

    /// <summary>
    /// Set after construction, for example through the initializer in ToSyncEventArgs. The getters
    /// that read it assume it has already been set.
    /// </summary>
    IEntityFinder IEntityQueriedEventArgs.Finder { get; set; }
    DataQueryResultCollection IEntityQueriedEventArgs.InterimResults { get; set; }
    IEntityQuery IEntityQueriedEventArgs.UntypedEntityQuery {
      get {
        return UntypedQuery;
      }
      set {
        UntypedQuery = value;
      }
    }
  }


  /// <summary>
  /// Encapsulates the results of retrieving a collection of entities. This is the TYPED version of EntityQueriedEventArgs.
  /// </summary>
  /// <typeparam name="T">The type of the entities retrieved.</typeparam>
  public class EntityQueriedEventArgs<T> : BaseEntityQueriedEventArgs<IEnumerable<T>>  {
    private QueryResultsList<T> _results;
    /// <summary>
    /// Held in an instance field so internal code can swap in another results source.
    /// </summary>
    internal Func<EntityQueriedEventArgs<T>, IEnumerable<T>> GetResultsFn = GetResults;

    /// <summary>
    /// Creates a new instance specifying the query and userState.
    /// </summary>
    /// <param name="query">The entity query.</param>
    /// <param name="userState">A userState to be passed to the async caller. May be null.</param>
    public EntityQueriedEventArgs(IEntityQuery<T> query, object userState)
      : base(query, userState) {
    }

    /// <summary>
    /// Restricted constructor used by ToSyncEventArgs functions. This is used
    /// when we need to get around the restricted constructor on AsyncEventArgs.
    /// </summary>
    internal EntityQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }

    /// <summary>
    /// Only the work state and user state are carried over; the query, finder and results of args
    /// are not copied.
    /// </summary>
    internal EntityQueriedEventArgs(EntityQueriedEventArgs args)
      : base(args.WorkState, args.UserState) {
    }

    /// <summary>
    /// The query that was sent to the server.
    /// </summary>
    public IEntityQuery<T> Query {
      get {
        return (IEntityQuery<T>)UntypedQuery;
      }
    }

    /// <summary>
    /// The results of the query.
    /// </summary>
    public IEnumerable<T> Results {
      get {
        if (HasError) throw Error;
        if (_results == null) _results = new QueryResultsList<T>();
        // Filled once, and only after the operation completes. Reading Results earlier returns the
        // same empty list, which later raises a Reset event when it is populated.
        if (!_results.IsPopulated && IsCompleted){
          _results.Populate(GetResultsFn.Invoke(this));
        }
        return _results;
      }
    }

    private static IEnumerable<T> GetResults(EntityQueriedEventArgs<T> args) {
      return EntityManager.CastResults<T>(args.IThis.Finder);
    }

  }

  /// <summary>
  /// Encapsulates the results of retrieving a collection of entities. This is the typeless
  /// version of EntityQueriedEventArgs&lt;T&gt;.
  /// </summary>
  public class EntityQueriedEventArgs : BaseEntityQueriedEventArgs<IEnumerable>  {
    private QueryResultsList<object> _results;
    internal Func<EntityQueriedEventArgs, IEnumerable<object>> GetResultsFn = GetResults;

    /// <summary>
    /// Creates a new instance specifying the query and userState.
    /// </summary>
    /// <param name="query">The entity query.</param>
    /// <param name="userState">A userState to be passed to the async caller. May be null.</param>
    public EntityQueriedEventArgs(IEntityQuery query, object userState)
      : base(query, userState) {
    }

    /// <summary>
    /// Restricted constructor used by derived classes ToSyncEventArgs functions. This is used
    /// when we need to get around the restricted constructor on AsyncEventArgs.
    /// </summary>
    internal EntityQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }

    internal static EntityQueriedEventArgs ToSyncEventArgs(IEntityFinder finder) {
      // Builds already-completed work state from the finder so synchronous callers can use the
      // same event-args type.
      var workState = new AsyncEventArgs.AsyncWorkState(null, finder.Cancelled, true, true, false);
      // The nested initializer assigns Finder through IThis, because Finder is an explicit
      // interface member and cannot be named directly.
      return new EntityQueriedEventArgs(workState, null) { IThis = { Finder = finder } };
    }

    /// <summary>
    /// The query that was sent to the server.
    /// </summary>
    public virtual IEntityQuery Query {
      get { return UntypedQuery; }
    }

    /// <summary>
    /// The results of the query.
    /// </summary>
    public IEnumerable Results {
      get {
        if (HasError) throw Error;
        if (_results == null) _results = new QueryResultsList<object>();
        if (!_results.IsPopulated && IsCompleted) {
          _results.Populate(GetResultsFn.Invoke(this));
        }
        return _results;
      }
    }

    private static IEnumerable<object> GetResults(EntityQueriedEventArgs args) {
      // An ExecuteQuery result is wrapped as a single-item sequence, even when that result is
      // null.
      if (args.IThis.Finder.IsExecuteQuery) {
        return new List<object> { args.IThis.Finder.Result };
      } else {
        return EntityManager.GetEnumerableResults(args.IThis.Finder).Cast<object>();
      }
    }

    internal void SetResults(IEnumerable results) {
      // Populate appends, so calling this more than once accumulates results.
      if (_results == null) _results = new QueryResultsList<object>();
      _results.Populate(results.Cast<object>());
    }
  }

  /// <summary>
  /// Encapsulates the results of a scalar query. This is the TYPED version of EntityScalarQueriedEventArgs.
  /// </summary>
  /// <typeparam name="T">The type of the result.</typeparam>
  public class EntityScalarQueriedEventArgs<T> : BaseEntityQueriedEventArgs<T>  {
    /// <summary>
    /// Creates a new instance specifying the query and userState.
    /// </summary>
    /// <param name="query">The entity query.</param>
    /// <param name="userState">A userState to be passed to the async caller. May be null.</param>
    public EntityScalarQueriedEventArgs(IEntityScalarQuery<T> query, object userState)
      : base(query, userState) {
    }

    /// <summary>
    /// Restricted constructor used by derived classes ToSyncEventArgs functions. This is used
    /// when we need to get around the restricted constructor on AsyncEventArgs.
    /// </summary>
    internal EntityScalarQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }

    /// <summary>
    /// The query that was sent to the server.
    /// </summary>
    public IEntityScalarQuery<T> Query {
      get {
        return (IEntityScalarQuery<T>)UntypedQuery;
      }
    }

    /// <summary>
    /// The result of the query.
    /// </summary>
    public T Result {
      get {
        if (HasError) throw Error;
        var result = IThis.Finder.Result;
        if (result == null) {
          // A null result becomes the entity manager's null entity for T when the query asks for
          // one; otherwise it becomes default(T).
          return ReturnNullEntity ? (T)Query.EntityManager.GetNullEntity(typeof(T)) : default(T);
        }
        return (T)result;
      }
    }

    private bool ReturnNullEntity {
      // Casts to the concrete EntityScalarQuery<T>, so a query of any other IEntityScalarQuery<T>
      // type makes this throw.
      get { return ((EntityScalarQuery<T>)Query).ReturnNullEntity; }
    }
  }

  /// <summary>
  /// Encapsulates the results of a scalar query. This is the typeless
  /// version of EntityScalarQueriedEventArgs&lt;T&gt;.
  /// </summary>
  public class EntityScalarQueriedEventArgs : BaseEntityQueriedEventArgs<IEnumerable>  {
    /// <summary>
    /// Creates a new instance specifying the query and userState.
    /// </summary>
    /// <param name="query">The entity query.</param>
    /// <param name="userState">A userState to be passed to the async caller. May be null.</param>
    public EntityScalarQueriedEventArgs(IEntityScalarQuery query, object userState)
      : base(query, userState) {
    }

    /// <summary>
    /// Restricted constructor used by derived classes ToSyncEventArgs functions. This is used
    /// when we need to get around the restricted constructor on AsyncEventArgs.
    /// </summary>
    internal EntityScalarQueriedEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState)
      : base(workState, userState) {
    }

    /// <summary>
    /// The query that was sent to the server.
    /// </summary>
    public IEntityScalarQuery Query {
      get {
        return (IEntityScalarQuery)UntypedQuery;
      }
    }

    /// <summary>
    /// The result of the query.
    /// </summary>
    public object Result {
      get {
        if (HasError) throw Error;
        var result = IThis.Finder.Result;
        if (result == null) {
          // Same rule as the typed version, with the default value built from the query's element
          // type at run time.
          return ReturnNullEntity ? Query.EntityManager.GetNullEntity(Query.ElementType) : TypeFns.GetDefaultValue(Query.ElementType);
        }
        return result;
      }
    }

    private bool ReturnNullEntity {
      get { return Query.ReturnNullEntity; }
    }
  }

  #region QueryResultsList
  /// <summary>
  /// A ReadOnlyCollection that supports both INotifyCollectionChanged.CollectionChanged
  /// and an IsPopulated property.
  /// </summary>
  /// <typeparam name="T">The element type.</typeparam>
  public class QueryResultsList<T> : ReadOnlyCollection<T>, INotifyCollectionChanged {
    /// <summary>
    /// Tells listeners that dynamic changes have occurred to the query results.
    /// </summary>
    public event NotifyCollectionChangedEventHandler CollectionChanged;

    internal QueryResultsList() : base(new List<T>()) {
      IsPopulated = false;
    }

    internal void Populate(IEnumerable<T> items) {
      ((List<T>)Items).AddRange(items);
      IsPopulated = true;
      OnCollectionChanged();
    }

    /// <summary>
    /// Whether the collection has been populated with the results of the iteration or not.
    /// </summary>
    public bool IsPopulated { get; private set; }

    /// <summary>
    /// Raises the <see cref="E:CollectionChanged"/> event.
    /// </summary>
    protected void OnCollectionChanged() {
      var handler = CollectionChanged;
      if (handler != null)
        handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

  }

  #endregion

  /// <summary>
  /// Parameter metadata for a query.
  /// </summary>
  [DataContract]
  public class EntityQueryParameter {
    /// <summary>
    /// Creates an unnamed parameter with the given value.
    /// </summary>
    /// <param name="value">The parameter value.</param>
    public EntityQueryParameter(object value) {
      // Unnamed parameters use an empty name, not null.
      this.Name = String.Empty;
      this.Value = value;
      // A null value has no run-time type, so object is used instead; for example, new
      // EntityQueryParameter(null).Type is typeof(object).
      this.Type = (value == null) ? typeof(object) : value.GetType();
    }

    /// <summary>
    /// Creates a named parameter with the given value.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    public EntityQueryParameter(string name, object value) {
      this.Name = name;
      this.Value = value;
      this.Type = (value == null) ? typeof(object) : value.GetType();
    }

    /// <summary>
    /// Useful for non-value types.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="type">The parameter type.</param>
    public EntityQueryParameter(string name, Type type) {
      this.Name = name;
      this.Type = type;
      this.Value = null;
    }

    /// <summary>
    /// Name of the parameter.
    /// </summary>
    [DataMember(Order = 1)]
    public string Name { get; private set; }

    /// <summary>
    /// Parameter's expected type.
    /// </summary>
    public Type Type { get; private set; }

    /// <summary>
    /// Type is not serialized directly; it goes through a wrapper that is written first (Order 0),
    /// and the setter restores Type from it.
    /// </summary>
    [DataMember(Order = 0)]
    internal ITypeWrapper TypeWrapper {
      get { return WrapperFns.CreateTypeWrapper(Type); }
      set { Type = value.Type; }
    }

    /// <summary>
    /// The actual value assigned to this parameter for the execution of the query.
    /// </summary>
    [DataMember(Order = 1)]
    public object Value { get; internal set; }

    /// <summary>
    /// Equality is by name, type and value.
    /// </summary>
    /// <param name="obj">The object to compare with.</param>
    /// <returns>True if equal.</returns>
    public override bool Equals(object obj) {
      var other = obj as EntityQueryParameter;
      if (other == null) return false;
      // Name compares ordinally, and two null names are equal. Type must be non-null on both sides
      // or this throws.
      return string.Equals(other.Name, Name) 
        && other.Type.Equals(Type)
        && object.Equals(other.Value, Value);
    }

    /// <summary>
    /// Hash is based on name, type and value.
    /// </summary>
    /// <returns>The hash code.</returns>
    public override int GetHashCode() {
      // Consistent with Equals. Because XOR is order-free, swapping hashes between fields does not
      // change the result.
      return Type.GetHashCode() ^ 
        (Value == null ? 0 : Value.GetHashCode())
        ^ (Name == null ? 0 : Name.GetHashCode());
    }
  }

}
