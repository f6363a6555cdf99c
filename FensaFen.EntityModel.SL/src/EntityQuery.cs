using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Linq;
using System.Linq.Expressions;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Abstract base class for <see cref="EntityQuery&lt;T&gt;"/>, which is used to build queries of strongly-typed 
  /// <see cref="EntityBase"/> derived entities. Unlike <see cref="EntityQuery&lt;T&gt;"/>, <c>EntityQuery</c> 
  /// supports queries in which the entity types are determined at runtime and not compile time.
  /// </summary>
  public abstract class EntityQuery : IEntityQuery, ICloneable, ISupportsQueryCache {

    private List<EntityQueryParameter> _parameters = new List<EntityQueryParameter>();
    internal List<String> _includePaths = new List<string>();
    private Expression _expression;
    private ExpressionWrapper _expressionWrapper;
    private QueryStrategy _queryStrategy;
    private EntityManager _entityManager;

    /// <summary>
    /// The <see cref="EntityBase"/> <see cref="Type"/> being queried.
    /// </summary>
    public abstract Type ElementType { get; }

    #region Constructors

    /// <summary>
    /// Default constructor intended for derived constructors.
    /// </summary>
    protected EntityQuery() { }

    /// <summary>
    /// Creates a new instance of an <see cref="EntityQuery"/>.
    /// </summary>
    public EntityQuery(EntityQuery query) {
      this.Expression = query.Expression;
      this.EntityManager = query.EntityManager;
      this.QueryableType = query.QueryableType;
      this.IsExecuteQuery = query.IsExecuteQuery;
      // The include paths are copied so that adding or removing paths on the new query never
      // changes the source query's list.
      _includePaths = query._includePaths.ToList();
      // The strategy is read through the public getter, so a copy made while the executing manager
      // runs a cache query gets CacheOnly rather than the source's stored strategy.
      this.UpdateSettingsFrom(query);
      // The wrapper is reused only while the cache options match. GetExpressionWrapper rebuilds it
      // once this query's own strategy gives different options.
      _expressionWrapper = query.GetExpressionWrapper();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns a list of <see cref="EntityQueryParameter"/>s associated with this query.
    /// </summary>
    /// <returns>The parameter list.</returns>
    public List<EntityQueryParameter> Parameters {
      get { return _parameters; }
    }

    /// <summary>
    /// Adds a parameter to the query.
    /// </summary>
    /// <param name="parameter">The parameter to add.</param>
    public void AddParameter(EntityQueryParameter parameter) {
      this.Parameters.Add(parameter);
    }

    /// <summary>
    /// Adds a parameter to the query creating an <see cref="EntityQueryParameter"/>
    /// behind the scenes.
    /// </summary>
    /// <param name="value">The value to wrap in an <see cref="EntityQueryParameter"/>.</param>
    public void AddParameter(Object value) {
      this.Parameters.Add(new EntityQueryParameter(value));
    }

    /// <summary>
    /// Removes a parameter from the query.
    /// </summary>
    /// <param name="parameter">The parameter to remove.</param>
    public void RemoveParameter(EntityQueryParameter parameter) {
      this.Parameters.Remove(parameter);
    }

    /// <summary>
    /// The <see cref="Expression"/> associated with this query.
    /// </summary>
    public virtual Expression Expression {
      get {
        // The expression is built lazily on first read, from the proxy as a constant source.
        if (_expression == null) {
          var constant = Expression.Constant(this.Proxy);
          // Queryable.OfType narrows the source to QueryableType only when that type has concrete
          // entity base types. Otherwise the bare proxy constant is the whole expression.
          if (EntityMetadata.HasAnyConcreteEntityBaseTypes(this.QueryableType)) {
            _expression = Expression.Call(typeof(Queryable), "OfType", new Type[] { this.QueryableType }, constant);
          } else {
            _expression = constant;
          }
        }
        return _expression;
      }
      protected internal set {
        _expression = value;
        // The wrapper holds the previous expression, so it is dropped here and rebuilt on the next
        // GetExpressionWrapper call.
        _expressionWrapper = null;
      }
    }

    internal ExpressionWrapper GetExpressionWrapper() {
      var cacheQueryOptions = GetCurrentCacheQueryOptions();
      // Equality and hashing go through the wrapper, which carries the cache options. It is
      // rebuilt whenever the current options differ from those it was made with.
      if (_expressionWrapper == null || cacheQueryOptions != _expressionWrapper.CacheQueryOptions) {
        _expressionWrapper = new ExpressionWrapper(this.Expression, cacheQueryOptions);
      }
      return _expressionWrapper;
    }

    internal CacheQueryOptions GetCurrentCacheQueryOptions() {
      // A query with no strategy of its own uses the default strategy of the executing manager.
      var result = this.InternalQueryStrategy != null ? this.InternalQueryStrategy.CacheQueryOptions : this.ExecutingEntityManager.DefaultQueryStrategy.CacheQueryOptions;
      return result;
    }

    /// <summary>
    /// The <see cref="EntityManager"/> associated with this query.
    /// </summary>
    public EntityManager EntityManager { get { return _entityManager; } set { _entityManager = value; } }

    internal EntityManager ExecutingEntityManager {
      // With no manager set, the query runs against EntityManager.DefaultManager.
      get { return this.EntityManager ?? EntityManager.DefaultManager; }
    }

    /// <summary>
    /// The entity set name to which this query is limited. This may be left as null in which
    /// case no server side filtering by entity set name is performed.
    /// </summary>
    public string EntitySetName { get; protected internal set; }

    /// <summary>
    /// Indicates that the queried entity type has been transformed  
    /// into a server side specialized queriable type.   This is only true
    /// if this query has been converted to its server equivalent.
    /// </summary>
    protected internal bool IsServerQuery { get; protected set; }

    /// <summary>
    /// Indicates whether this query represents an 'execute' style non-queryable query.
    /// </summary>
    public bool IsExecuteQuery { get; protected internal set; }

    /// <summary>
    /// Allows the query to be tagged for easier processing on the client.
    /// </summary>
    public Object Tag { get; set; }

    /// <summary>
    /// Returns a read-only list of the currently set includePaths.
    /// </summary>
    public ReadOnlyCollection<string> IncludePaths {
      get { return _includePaths.AsReadOnly(); }
    }

    /// <summary>
    /// This method is used to add related entities to the results returned from the 
    /// query.  This reduces the number of subsequent requests to the service to
    /// get related entities as they are accessed.  The 'Expand' method in OData
    /// serves a similar function in that access.   While 'Expand' provides more
    /// fine grained control, the ability to construct these the include path 
    /// strings is often much simpler.
    /// 
    /// The 'propertyPaths' are period separated lists of property names.  
    /// You may include as many 'related entity name paths' as you wish.  
    /// Examples:
    ///     // including an entity navigation property
    ///     query = query.AddIncludePaths("Orders");  
    ///     // including multiple entity navigation properties
    ///     query = query.AddIncludePaths("Orders", "Customers");  
    ///     // including a single nested entity path
    ///     query = query.AddIncludePaths("Orders.Details");  
    ///     // including multiple nested entity paths
    ///     query = query.AddIncludePaths("Orders.Details", "Customers.Whatever");  
    /// </summary>
    /// <param name="propertyPaths">One or more "include paths".</param>
    /// <returns>A new EntityQuery with the requested "include paths".</returns>
    public EntityQuery AddIncludePaths(params string[] propertyPaths) {
      // The query is immutable from the caller's view. Changes go to a clone, which is returned.
      var query = (EntityQuery)this.Clone();
      foreach (var path in propertyPaths) {
        // Duplicate paths are skipped, so each path appears at most once and in the order first
        // added.
        if (!query._includePaths.Contains(path)) query._includePaths.Add(path);
      }
      return query;
    }

    /// <summary>
    /// This method is used to remove previously added <see cref="AddIncludePaths"/> from the 
    /// query.
    /// </summary>
    /// <param name="propertyPaths">One or more "include paths".</param>
    /// <returns>A new EntityQuery without the requested "include paths".</returns>
    public EntityQuery RemoveIncludePaths(params string[] propertyPaths) {
      var query = (EntityQuery)this.Clone();
      foreach (var path in propertyPaths) {
        // Paths that are not present are ignored rather than treated as an error.
        if (query._includePaths.Contains(path)) query._includePaths.Remove(path);
      }
      return query;
    }

    /// <summary>
    /// Overridden to return the <see cref="String"/> representation of this query.
    /// </summary>
    /// <returns></returns>
    public override string ToString() {
      return this.Expression.ToString();
    }

    /// <summary>
    /// The type of the containing <see cref="EntityQuery&lt;T&gt;"/> source.
    /// </summary>
    public Type QueryableType {
      get;
      protected set;
    }

    /// <summary>
    /// Creates an <see cref="IEntityFinder"/> from this query object and a specified <see cref="EntityManager"/>.
    /// </summary>
    /// <param name="entityManager">The entity manager that will be referenced by the returned finder.</param>
    /// <returns>The <see cref="IEntityFinder"/>.</returns>
    public IEntityFinder CreateFinder(EntityManager entityManager) {
      return new EntityQueryFinder(entityManager, this);
    }

    /// <summary>
    /// Cache membership is keyed on the server form of the query. A client query is converted first
    /// so that it matches entries added by AddToQueryCache.
    /// </summary>
    public Boolean InQueryCache(QueryCache cache) {
      if (this.IsServerQuery) {
        return cache.ContainsRaw(this);
      } else {
        return cache.ContainsRaw(this.GetServerQuery());
      }
    }

    /// <summary>
    /// The server form is stored, matching the key that InQueryCache looks up.
    /// </summary>
    public void AddToQueryCache(QueryCache cache) {
      if (this.IsServerQuery) {
        cache.AddRaw(this);
      } else {
        cache.AddRaw(this.GetServerQuery());
      }
    }

    #endregion

    #region Protected/Internal Methods 

    /// <summary>
    /// Sets how this query should retrieve data.
    /// </summary>
    public QueryStrategy QueryStrategy {
      get {
        // While the executing manager runs a cache query, every query reports CacheOnly whatever
        // its stored strategy.
        if (this.ExecutingEntityManager.IsExecutingCacheQuery) {
          return QueryStrategy.CacheOnly;
        } else {
          return _queryStrategy;
        }
      }
      set {
        _queryStrategy = value;
      }
    }

    /// <summary>
    /// This is the stored strategy without the CacheOnly override, and it may be null.
    /// GetCurrentCacheQueryOptions relies on that null to fall back to the manager default.
    /// </summary>
    protected QueryStrategy InternalQueryStrategy {
      get { return _queryStrategy; }
    }
    
    /// <summary>
    /// Set the timeout for a Query. It can be set to either a higher or lower value
    /// depending upon the situation. A lower number is useful if you want to receive
    /// a timeout during debugging.
    /// </summary>
    public int CommandTimeout {
      get;
      set;
    }

    /// <summary>
    /// EntitySetName, strategy, timeout and tag are copied. Expression, manager and include paths
    /// are not copied here.
    /// </summary>
    protected void UpdateSettingsFrom(EntityQuery query) {
      this.EntitySetName = query.EntitySetName;
      QueryStrategy = query.QueryStrategy;
      this.CommandTimeout = query.CommandTimeout;
      Tag = query.Tag;
    }
    #endregion

    #region Internal Properties 
    internal EntityGroup EntityGroup {
      get { return this.ExecutingEntityManager.GetEntityGroup(this.QueryableType); }
    }

    internal virtual EntityQueryProxy Proxy {
      get { throw new NotImplementedException(); }
    }
    #endregion

    #region Clone ( override these )
    /// <summary>
    /// Abstract method used to ensure that all derived public classes implement <see cref="ICloneable.Clone"/>.
    /// </summary>
    public abstract object Clone();
    #endregion

    public override bool Equals(object obj) {
      if (obj == this) return true;
      var query = obj as EntityQuery;
      if (query == null) return false;
      // Queries are equal when their expression wrappers match and they hold the same set of
      // include paths. Path order is not compared.
      if (!GetExpressionWrapper().Equals(query.GetExpressionWrapper())) return false;
      // Paths are unique within a query, so equal counts plus containment mean equal sets.
      if (IncludePaths.Count != query.IncludePaths.Count) return false;
      if (!IncludePaths.All(p => query.IncludePaths.Contains(p))) return false;
      return true;
    }

    public override int GetHashCode() {
      // Only the path count enters the hash, which keeps it independent of path order, in line
      // with Equals.
      return GetExpressionWrapper().GetHashCode() ^ IncludePaths.Count.GetHashCode();
    }

    internal abstract object ExecuteCacheQuery();
    internal abstract EntityQuery GetServerQuery();

    /// <summary>
    /// Creates unbound <see cref="EntityQuery"/> for specified <see cref="EntityBase"/> type.
    /// </summary>
    /// <param name="entityType">The type of entity queried.</param>
    /// <returns>
    /// The entity query.
    /// </returns>
    public static EntityQuery Create(Type entityType) {
      // entityType must satisfy the constraints of EntityQuery<T>. The instance is built through
      // its parameterless constructor with no manager, so it is unbound.
      var gtype = typeof(EntityQuery<>).MakeGenericType(new Type[] { entityType });
      return (EntityQuery)Activator.CreateInstance(gtype);
    }

  }


}
