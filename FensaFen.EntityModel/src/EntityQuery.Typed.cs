using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A LINQ query over entities of type T that is also its own query provider, so each LINQ
  /// operator returns a new EntityQuery chained to this one.
  /// </summary>
  public class EntityQuery<T> : EntityQuery, IEntityQuery<T>, ITypedEntityQuery, IOrderedQueryable<T>, IQueryProvider {

    /// <summary>
    /// Constructor
    /// </summary>
    public EntityQuery()
      : this((string)null) {
    }

    /// <summary>
    /// Constructor
    /// 
    /// </summary>
    /// <param name="entitySetName">Name of entity set to fetch from DataSource.  If null, it is assumed that entities may come from DataSource and Cache.</param>
    public EntityQuery(string entitySetName)
      : this(entitySetName, null) {
    }

    /// <summary>
    /// Constructor, for specifying a query for a particular entity type operating against a specific EntityManager.
    /// 
    /// </summary>
    /// <param name="entitySetName">Name of entity set to fetch from DataSource.  If null, it is assumed that entities may come from DataSource and Cache.</param>
    /// <param name="manager">The EntityManager to execute the query against.</param>
    public EntityQuery(string entitySetName, EntityManager manager) {
      EntitySetName = entitySetName;
      QueryableType = typeof(T);
      if (manager != null) EntityManager = manager;
      PrevQuery = null;
      IsExecuteQuery = false;
    }

    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="query">The EntityQuery on which to base the new EntityQuery</param>
    public EntityQuery(EntityQuery query)
      : this(Cast(query)) {
    }

    /// <summary>
    /// Constructor - used via Reflection.
    /// </summary>
    /// <param name="query"></param>
    public EntityQuery(EntityQuery<T> query)
      : base(query) {

    }

    /// <EntityQuery>
    /// Constructor - used internally.
    /// </EntityQuery> 
    public EntityQuery(Expression expression, IQueryable queryable) {
      // Sets IsExecuteQuery from the expression's return type before anything else reads it.
      Expression = ProcessExpression(expression);
      var eq = queryable as EntityQuery;
      if (eq != null) {
        QueryableType = eq.QueryableType;
        EntityManager = eq.EntityManager;
        PrevQuery = eq;
        UpdateSettingsFrom(eq);

        // Include paths carry over only while the element type is unchanged; a projection to
        // another type drops them.
        if (eq.ElementType == ElementType && eq.IncludePaths.Count > 0) {
          _includePaths = eq.IncludePaths.ToList();
        }
        return;
      }
      // Only an EntityQuery can be the base of a chained query.
      throw new ArgumentException("queryable parameter must be of type EntityQuery");

    }

    /// <EntityQuery>
    /// Constructor - used internally.
    /// </EntityQuery> 
    internal EntityQuery(Expression expression, EntityQueryProxy proxy) {
      throw (new Exception("The method or operation is not implemented."));
    }

    /// <summary>
    /// Proxy.
    /// </summary>
    internal override EntityQueryProxy Proxy {
      get { return new EntityQueryProxy<T>(this); }
    }

    /// <summary>
    /// Add additional property paths to be expanded and returned with each entity.
    /// </summary>
    /// <param name="propertyPaths"></param>
    public EntityQuery<T> AddIncludePaths(params string[] propertyPaths) {
      return (EntityQuery<T>)base.AddIncludePaths(propertyPaths);
    }

    /// <summary>
    /// Clone this Query.
    /// </summary>
    /// <returns></returns>
    public override object Clone() {
      return new EntityQuery<T>(this);
    }

    /// <summary>
    /// Returns server side equivalent for this query.
    /// </summary>
    /// <returns></returns>    
    internal override EntityQuery GetServerQuery() {
      return new ServerEntityQuery(this);
    }
    #region IQueryProvider Members

    /// <EntityQuery>
    /// Called via Linq when this EntityQuery is used in a Linq Query.
    /// </EntityQuery>
    /// <returns>A new EntityQuery with the expression and EntityQuery details of the original.</returns>
    IQueryable<TElement> IQueryProvider.CreateQuery<TElement>(Expression expression) {
      // Each LINQ operator builds a new query that records this one as PrevQuery and copies its
      // settings.
      return new EntityQuery<TElement>(expression, this);
    }

    /// <EntityQuery>
    /// Called via Linq to execute a query.
    /// </EntityQuery>
    TResult IQueryProvider.Execute<TResult>(Expression expression) {
      var eq = new EntityQuery<TResult>(expression, this);
      // Execute covers single-result operators such as First or Count; a null result becomes
      // default(TResult), e.g. 0 for int.
      var result = ExecutingEntityManager.ExecuteQueryForObject(eq);
      if (result == null) {
        return default(TResult);
      }
      return (TResult)(result);
    }

    /// <summary>
    /// Untyped path: the element type is read from the generic argument of the operator's return
    /// type and the query is built by reflection.
    /// </summary>
    IQueryable IQueryProvider.CreateQuery(Expression expression) {
      var mce = (MethodCallExpression)expression;
      var elemType = mce.Method.ReturnType;
      var elementType = TypeFns.GetGenericArgument(elemType);
      var type = TypeFns.ConstructGenericInstance(typeof(EntityQuery<>), new Type[] { elementType }, expression, this);
      return (IQueryable)type;
    }

    object IQueryProvider.Execute(Expression expression) {
      var mce = (MethodCallExpression)expression;
      var elementType = mce.Method.ReturnType;
      var eqType =TypeFns.ConstructGenericInstance(typeof(EntityQuery<>), new Type[] { elementType }, expression, this);
      var result = ExecutingEntityManager.ExecuteQueryForObject((IEntityQuery)eqType);
      return result;
    }

    #endregion

    #region IQueryable Members

    /// <EntityQuery>
    /// Implementation of IQueryable.
    /// </EntityQuery>
    public override Type ElementType {
      get { return typeof(T); }
    }

    /// <EntityQuery>
    /// Implementation of IQueryable.
    /// </EntityQuery>
    IQueryProvider IQueryable.Provider {
      get { return this; }
    }

    #endregion

    #region IEnumerable<T> Members

    /// <EntityQuery>
    /// Implementation of IEnumerable.
    /// </EntityQuery>
    public IEnumerator<T> GetEnumerator() {
      return ((IEntityQuery<T>)this).Execute().GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    /// <EntityQuery>
    /// Implementation of IEnumerable.
    /// </EntityQuery>
    IEnumerator IEnumerable.GetEnumerator() {
      return ((IEntityQuery<T>)this).Execute().GetEnumerator();
    }

    #endregion

    /// <EntityQuery>
    /// Implementation of IQueryable.
    /// </EntityQuery>
    public EntityQuery<TResult> OfType<TResult>() {
      return (EntityQuery<TResult>)Queryable.OfType<TResult>(this);
    }

    /// <EntityQuery>
    /// Implementation of IQueryable.
    /// </EntityQuery>
    public EntityQuery<TResult> Cast<TResult>() {
      return (EntityQuery<TResult>)Queryable.Cast<TResult>(this);
    }

    internal override object ExecuteCacheQuery() {
      // Nested cache queries run inside the outer one without touching the flag, so only the
      // outermost call resets it to false.
      if (ExecutingEntityManager.IsExecutingCacheQuery) {
        return ExecuteExpression();
      }
      try {
        ExecutingEntityManager.IsExecutingCacheQuery = true;
        return ExecuteExpression();
      } finally {
        ExecutingEntityManager.IsExecutingCacheQuery = false;
      }
    }

    private object ExecuteExpression() {
      if (IsExecuteQuery) {
        var func1 = GetCompiledFunc<T>();
        return func1(ExecutingEntityManager);
      } else {
        var func2 = GetCompiledFunc<IEnumerable<T>>();
        // ToList runs the compiled function now, while IsExecutingCacheQuery is still set, rather
        // than when the caller enumerates.
        return func2(ExecutingEntityManager).ToList();
      }
      
    }

    private Func<EntityManager, U> GetCompiledFunc<U>() {
      var expressionWrapper = GetExpressionWrapper();
      return expressionWrapper.GetCompiledFunc<U>();
    }
    private static EntityQuery<T> Cast(EntityQuery query) {
      var eqType = query as EntityQuery<T>;
      if (eqType == null) {
        throw new ArgumentException(
            "query is not of type " + typeof(T), "query");
      }
      return eqType;
    }

    private Expression ProcessExpression(Expression e) {
      var returnType = ((MethodCallExpression)e).Method.ReturnType;
      // A string is enumerable but is one value, so it is treated as a single result like any
      // other non-enumerable type.
      if (returnType == typeof(string)) {
        IsExecuteQuery = true;
      } else {
        IsExecuteQuery = !typeof(IEnumerable).IsAssignableFrom(returnType);
      }
      var treeCopier = new QueryableTransformVisitor();
      var expression = treeCopier.Visit(e);      
      return expression;

    }

    private EntityQuery PrevQuery { get; set; }  
  }
  internal class EntityScalarQuery<T> : EntityQuery<T>, IEntityScalarQuery<T> {
    /// <summary>
    /// ReturnNullEntity carries over only when the source is itself a scalar query; otherwise it
    /// stays false.
    /// </summary>
    public EntityScalarQuery(EntityQuery<T> query) : base(query) {
      var sq = query as EntityScalarQuery<T>;
      if (sq != null) {
        ReturnNullEntity = sq.ReturnNullEntity;
      }
    }

    public EntityScalarQuery(Expression expression, IQueryable queryable) : base(expression, queryable) {
      var sq = queryable as EntityScalarQuery<T>;
      if (sq != null) {
        ReturnNullEntity = sq.ReturnNullEntity;
      }
    }

    public bool ReturnNullEntity { get; set; }

    public override object Clone() {
      return new EntityScalarQuery<T>(this);
    }
  }
}
