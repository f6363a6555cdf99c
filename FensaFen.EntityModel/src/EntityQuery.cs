using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Base non-generic EntityQuery class.  EntityQuery instances are generally created via <see cref="EntityManager.CreateQuery{T}(string)"/>.
  /// However, they can also explicitly created via their constructors, or if a non-generic query is needed, via the
  /// static.Create method provided for this purpose.
  /// </summary>
  public abstract class EntityQuery : ITypedEntityQuery, IEntityQuery, ICloneable, ISupportsQueryCache {
    /// <summary>
    /// The static Create method provided for the special case of needing a non-generic EntityQuery instance.
    /// </summary>
    public static EntityQuery Create(Type entityType) {
      // The generic query type is created by reflection, so it must have a public parameterless
      // constructor for this overload.
      var entityQueryType = typeof (EntityQuery<>).MakeGenericType(entityType);
      return (EntityQuery) Activator.CreateInstance(entityQueryType);
    }

    public static EntityQuery Create(Type entityType, EntityManager entityManager) {
      var entityQueryType = typeof(EntityQuery<>).MakeGenericType(entityType);
      var eQuery = (EntityQuery)Activator.CreateInstance(entityQueryType);
      eQuery.EntityManager = entityManager;
      return eQuery;
    }

    /// <summary>
    /// The static Create method provided for the special case of needing a non-generic EntityQuery instance.
    /// </summary>
    public static EntityQuery Create(Type entityType, string entitySetName) {
      var entityQueryType = typeof(EntityQuery<>).MakeGenericType(entityType);
      // Requires a constructor of the generic query type taking the entity set name as its single
      // argument.
      var eQuery = (EntityQuery) Activator.CreateInstance(entityQueryType, new object[] {entitySetName});
      return eQuery;
    }

    /// <summary>
    /// The static Create method provided for the special case of needing a non-generic EntityQuery instance.
    /// </summary>
    public static EntityQuery Create(Type entityType, string entitySetName, EntityManager entityManager) {
      var entityQueryType = typeof(EntityQuery<>).MakeGenericType(entityType);
      var eQuery = (EntityQuery) Activator.CreateInstance(entityQueryType, entitySetName);
      eQuery.EntityManager = entityManager;
      return eQuery;
    }

    private List<EntityQueryParameter> _parameters = new List<EntityQueryParameter>();

    internal List<string> _includePaths = new List<string>();

    Nullable<bool> _isDefaultEntitySet;

    private Expression _expression;

    private ExpressionWrapper _expressionWrapper;
    private QueryStrategy _queryStrategy;
    private EntityManager _entityManager;

    /// <summary>
    /// The ElementType property is overridden in the generic subclass.
    /// Gets the .NET type of the element returned by executing this query against an EntityData object.    
    /// </summary>
    public abstract Type ElementType { get; }

    /// <summary>
    /// Protected not-public constructor.  New EntityQuery instances are generally created via <see cref="EntityManager.CreateQuery{T}(System.String)"/>.
    /// However, they can also explicitly created via their constructors, or if a non-generic query is needed, via the
    /// static.Create method provided for this purpose.
    /// </summary>
    protected EntityQuery() {
    }
    /// <summary>
    /// Creates a new EntityQuery that copies the settings of the given query.
    /// </summary>
    /// <param name="query">The query to copy.</param>
    public EntityQuery(EntityQuery query) {
      Expression = query.Expression;
      EntityManager = query.EntityManager;
      
      QueryableType = query.QueryableType;
      IsExecuteQuery = query.IsExecuteQuery;
      // The include paths are copied so that changes to this query leave the source query
      // untouched.
      _includePaths = query._includePaths.ToList();
      _isDefaultEntitySet = query._isDefaultEntitySet;

      // Runs after the include paths are copied, and takes the entity set name before the strategy
      // setter checks IsDefaultEntitySet, because the cached default-entity-set flag was copied
      // just before.
      UpdateSettingsFrom(query);
      // Taken after the strategy is set, so the wrapper reflects the current cache options.
      _expressionWrapper = query.GetExpressionWrapper();

      if (query.IsNamedQuery) {
        NamedQuery = query.NamedQuery;
        NamedQueryMethod = query.NamedQueryMethod;
        OriginalClientQuery = query.OriginalClientQuery;
      }
    }

    public List<EntityQueryParameter> Parameters {
      get {
        return _parameters;
      }
    }

    /// <summary>
    /// Add a parameter to this EntityQuery.
    /// </summary>
    public void AddParameter(EntityQueryParameter parameter) {
      Parameters.Add(parameter);
    }

    /// <summary>
    /// Add a parameter to this EntityQuery.
    /// </summary>
    public void AddParameter(object value) {
      Parameters.Add(new EntityQueryParameter(value));
    }

    /// <summary>
    /// Remove the specified parameter.
    /// </summary>
    public void RemoveParameter(EntityQueryParameter parameter) {
      Parameters.Remove(parameter);
    }

    /// <summary>
    /// The Expression tree that represents the underlying query.
    /// The LINQ methods Select, Where, OrderBy, over an EntityQuery all work by adding to and extending this Expression tree. 
    /// </summary>
    public virtual Expression Expression {
      get {
        // Built lazily from the proxy; when the queryable type has concrete entity base types,
        // OfType narrows the results to that type.
        if (_expression == null) {
          var ce = Expression.Constant(Proxy);

          if (EntityMetadata.HasAnyConcreteEntityBaseTypes(QueryableType)) {
            _expression = Expression.Call(
              typeof(Queryable),
              "OfType",
              new[] { QueryableType },
              new[] { ce });
          } else {
            _expression = ce;
          }
        }
        return _expression;
      }
      protected internal set {
        _expression = value;
        // Any change of expression invalidates the cached wrapper so equality and hashing see the
        // new tree.
        _expressionWrapper = null;
      }
    }

    internal ExpressionWrapper GetExpressionWrapper() {
      var cqo = GetCurrentCacheQueryOptions();
      // The wrapper is rebuilt when the cache options differ from those it was built with, since
      // they take part in query equality.
      if ((_expressionWrapper == null) || cqo != _expressionWrapper.CacheQueryOptions) {
        _expressionWrapper = new ExpressionWrapper(Expression, cqo);
      }
      return _expressionWrapper;
    }

    internal CacheQueryOptions GetCurrentCacheQueryOptions() {
      // Precedence: the query's own strategy, then its manager's default, then the default options
      // on the server or when no valid default manager exists, else the default manager's default.
      return InternalQueryStrategy != null
        ? InternalQueryStrategy.CacheQueryOptions
        : EntityManager != null
          ? EntityManager.DefaultQueryStrategy.CacheQueryOptions
            : FensaFenApplication.IsExecutingOnServer || EntityManager.DefaultManagerIsInvalid
                ? CacheQueryOptions.Default
                : EntityManager.DefaultManager.DefaultQueryStrategy.CacheQueryOptions;
    }

    public EntityManager EntityManager {
      get {
        return _entityManager;
      }
      set {
        _entityManager = value; 
      }
    }
    internal EntityManager ExecutingEntityManager {
      get {
        return EntityManager ?? EntityManager.DefaultManager;
      }
    }
    
    public string EntitySetName { get; protected internal set; }

    bool _isServerQuery;
    
    protected internal bool IsServerQuery {
      get { return _isServerQuery; }
      protected set { _isServerQuery = value; }
    }

    bool _isExecuteQuery;
    public bool IsExecuteQuery {
      get { return _isExecuteQuery; }
      protected internal set { _isExecuteQuery = value; }
    }

    object _tag;
    public object Tag {
      get { return _tag; }
      set { _tag = value; }
    }

    public ReadOnlyCollection<string> IncludePaths {
      get { return _includePaths.AsReadOnly();  }
    }

    public EntityQuery AddIncludePaths(params string[] propertyPaths) {
      var q = (EntityQuery)Clone();
      foreach (var propertyPath in propertyPaths) {
        // Duplicates are skipped; AddIncludePaths and RemoveIncludePaths always return a clone and
        // leave this query unchanged.
        if (q._includePaths.Contains(propertyPath)) continue;
        q._includePaths.Add(propertyPath);
      }
      return q;
    }

    public EntityQuery RemoveIncludePaths(params string[] propertyPaths) {
      var q = (EntityQuery)Clone();
      foreach (var propertyPath in propertyPaths) {
        if (!q._includePaths.Contains(propertyPath)) continue;
        q._includePaths.Remove(propertyPath);
      }
      return q;
    }

    public override string ToString() {
      return Expression.ToString();
    }
    
    public Type QueryableType { get; protected internal set; }

    public bool IsNamedQuery {
      get { return NamedQuery != null;  }
    }

    public EntityQuery OriginalClientQuery { get; internal set; }
    public IQueryable NamedQuery { get; internal set; }

    public MethodInfo NamedQueryMethod { get; internal set; }

    ///<summary>
    /// Indicates whether a NamedQuery will produce an enumerable result.
    ///</summary>
    public bool NamedQueryResultIsEnumerable {
      get {
        if (NamedQuery == null) return false;
        var type = NamedQuery.GetType();
        if (!type.IsGenericType) return false;
        return type.GetGenericTypeDefinition() == typeof (EnumerableQuery<>);
      }
    }

    public IEntityFinder CreateFinder(EntityManager entityManager) {
      return new EntityQueryFinder(entityManager, this);
    }

    public bool InQueryCache(QueryCache cache) {
      // Cache entries are stored in server form, so a client query is converted before lookup or
      // insertion.
      if (IsServerQuery) {
        return cache.ContainsRaw(this);
      } else {
        return cache.ContainsRaw(GetServerQuery()); 
      }
    }

    public void AddToQueryCache(QueryCache cache) {
      if (IsServerQuery) {
        cache.AddRaw(this);
      } else {
        cache.AddRaw(GetServerQuery());
      }
    }

    public QueryStrategy QueryStrategy {
      get {
        if (FensaFenApplication.IsExecutingOnServer) return _queryStrategy;
        // While the manager runs a cache query, the reported strategy is CacheOnly regardless of
        // the stored value; on the server the stored value is returned as is.
        var em = EntityManager ?? (EntityManager.DefaultManagerIsInvalid ? null : EntityManager.DefaultManager);
        if (em != null && em.IsExecutingCacheQuery) {
          return QueryStrategy.CacheOnly;
        } else {
          return _queryStrategy;
        }
      }
      set {
        // Named queries (not the default entity set) may only fetch from the data source.
        if (value != null && !IsDefaultEntitySet) {
          // Optimized is quietly downgraded to DataSourceOnly; any other strategy throws.
          if (value.FetchStrategy == FetchStrategy.Optimized) {
            // So far we are doing this silently.
            value = value.With(FetchStrategy.DataSourceOnly);
          } else if (value.FetchStrategy != FetchStrategy.DataSourceOnly) {
            throw new Exception("Named queries must have a FetchStrategy of either DataSourceOnly or Optimized");
          }
        }

        _queryStrategy = value;
      }
    }

    public bool IsDefaultEntitySet {
      get {
        // Computed once and cached; a query with no entity set name counts as using the default
        // set. The full or the last dotted part of the metadata's default name matches.
        if (!_isDefaultEntitySet.HasValue) {
          _isDefaultEntitySet = true;
          if (!String.IsNullOrEmpty(EntitySetName)) {
            var entityMetadata = EntityMetadataStore.Instance.GetEntityMetadata(QueryableType);
            if (entityMetadata != null && !String.IsNullOrEmpty(entityMetadata.DefaultEntitySetName)) {
              var dsName = entityMetadata.DefaultEntitySetName;
              var dsShortName = dsName.Split('.').Last();
              _isDefaultEntitySet = (dsName == EntitySetName || dsShortName == EntitySetName);
            }
          }
        }

        return _isDefaultEntitySet.Value;
      }
    }

    protected QueryStrategy InternalQueryStrategy {
      get { return _queryStrategy; }
    }

    public int CommandTimeout { get; set; }

    protected void UpdateSettingsFrom(EntityQuery query) {
      EntitySetName = query.EntitySetName;
      QueryStrategy = query.QueryStrategy;
      CommandTimeout = query.CommandTimeout;
      Tag = query.Tag;
    }

    internal EntityGroup EntityGroup {
      get {
        return ExecutingEntityManager.GetEntityGroup(QueryableType);
      }
    }

    internal virtual EntityQueryProxy Proxy {
      get {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
    /// </summary>
    /// <returns>
    /// true if the specified object  is equal to the current object; otherwise, false.
    /// </returns>
    /// <param name="obj">The object to compare with the current object. </param>
    public override bool Equals(object obj) {
      if (obj == this) return true;
      var query = obj as EntityQuery;
      if (query == null) return false;
      if (!GetExpressionWrapper().Equals(query.GetExpressionWrapper())) return false;
      // Include paths must match in count, and this query's paths must all appear in the
      // other's, regardless of order.
      if (IncludePaths.Count != query.IncludePaths.Count) return false;
      if (!IncludePaths.All(p => query.IncludePaths.Contains(p))) return false;
      return true;
    }

    /// <summary>
    /// Serves as a hash function for a particular type. 
    /// </summary>
    /// <returns>
    /// A hash code for the current <see cref="T:System.Object"/>.
    /// </returns>
    public override int GetHashCode() {
      // Only the count of include paths is hashed, keeping the hash consistent with Equals, which
      // checks membership.
      return GetExpressionWrapper().GetHashCode() ^ IncludePaths.Count.GetHashCode();
    }

    /// <summary>
    /// Create a new EntityQuery instance that has the same contents as this one.
    /// </summary>
    /// <returns>The new EntityQuery instance</returns>
    public abstract object Clone();

    internal abstract object ExecuteCacheQuery();

    ///<summary>
    /// Creates a new server query from a client query.
    ///</summary>
    internal abstract EntityQuery GetServerQuery();
 
  }

  internal class ServerEntityQuery : EntityQuery {
    public ServerEntityQuery(EntityQuery query) : base(query) {
      UnderlyingEntityQuery = query;
      IsServerQuery = true;
      // Replace Skip/Take here
      var v = new ServerQueryExpressionVisitor();
      // The visitor rewrites Skip and Take for the server and records whether they were used.
      Expression = ((FensaFen.Linq.ExpressionVisitor)v).Visit(Expression);
      if (v.UsesSkip) {
        // Skip with DataSourceThenCache throws; with Optimized the fetch is forced to
        // DataSourceOnly.
        if (query.QueryStrategy.FetchStrategy == FetchStrategy.DataSourceThenCache) {
          throw new Exception("The Skip method may not be used in conjunction with a FetchStrategy of DataSourceThenCache because of indeterminate results");
        } else if (query.QueryStrategy.FetchStrategy == FetchStrategy.Optimized) {
          QueryStrategy = query.QueryStrategy.With(FetchStrategy.DataSourceOnly);
        }
      }
      UsesSkipOrTake = v.UsesSkip || v.UsesTake;
    }
    public EntityQuery UnderlyingEntityQuery { get; private set; }

    public bool UsesSkipOrTake { get; private set; } 

    public override Type ElementType {
      get { return UnderlyingEntityQuery.ElementType; }
    }

    internal override object ExecuteCacheQuery() {
      throw new NotSupportedException();
    }

    internal override EntityQuery GetServerQuery() {
      throw new NotSupportedException();
    }

    public override object Clone() {
      throw new NotSupportedException();
    }

 }
}
