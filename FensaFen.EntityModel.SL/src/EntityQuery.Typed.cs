using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using FensaFen.Core;

using System.Linq;
namespace FensaFen.EntityModel {

  /// <summary>
  /// A strongly typed LINQ query for a set of entities.
  /// </summary>
  /// <typeparam name="T">The type of elements returned by the query</typeparam>
  public class EntityQuery<T> : EntityQuery, IEntityQuery<T>, IEntityQuery, FensaFen.Core.ICloneable, IOrderedQueryable<T>, IOrderedQueryable, System.Linq.IQueryProvider {


    /// <summary>
    /// Constructs a new instance of the EntityQuery class..
    /// </summary>
    public EntityQuery() : this((string)null) {

    }

    /// <summary>
    /// Constructs a new instance of the EntityQuery class using the specified entity set name and entity manager.
    /// </summary>
    /// <param name="entitySetName">The name of the entity set that contains the entities to query.</param>
    public EntityQuery(string entitySetName)
      : this(entitySetName, null) {
    }

    /// <summary>
    /// Constructs a new instance of the EntityQuery class using the specified entity set name and entity manager.
    /// </summary>
    /// <param name="entitySetName">The name of the entity set that contains the entities to query.</param>
    /// <param name="manager">EntityManager containing entities the query is to be applied against.</param>
    public EntityQuery(string entitySetName, EntityManager manager) {
      EntitySetName = entitySetName;
      QueryableType = typeof(T);
      if (manager != null) {
        EntityManager = manager;
      }
      PrevQuery = null;
      IsExecuteQuery = false;
    }

    /// <summary>
    /// Constructs a new instance of the EntityQuery class based on an EntityQuery.
    /// </summary>
    /// <param name="query"></param>
    public EntityQuery(EntityQuery query) : this(Cast(query)) { }

    /// <summary>
    /// Constructs a new instance of the EntityQuery class based an on EntityQuery.
    /// </summary>
    /// <param name="query"></param>
    public EntityQuery(EntityQuery<T> query) : base(query) { }

    /// <summary>
    /// Create a new instance of the EntityQuery using the specified expression and queryable object.
    /// </summary>
    /// <param name="expression"></param>
    /// <param name="queryable"></param>
    public EntityQuery(Expression expression, IQueryable queryable) {
      // Also sets IsExecuteQuery from the expression's return type, which decides how the query
      // later runs.
      Expression = ProcessExpression(expression);
      var eqBase = queryable as EntityQuery;
      if (eqBase != null) {
        QueryableType = eqBase.QueryableType;
        EntityManager = eqBase.EntityManager;
        PrevQuery = eqBase;
        UpdateSettingsFrom(eqBase);
        // Include paths carry over only when the element type is unchanged; a projection to
        // another type drops them.
        if (eqBase.ElementType == this.ElementType && eqBase.IncludePaths.Count > 0) {
          _includePaths = eqBase.IncludePaths.ToList();
        }
      } else {
        // Only EntityQuery sources can be chained, since the manager and settings are copied from
        // them.
        throw new ArgumentException("queryable parameter must be of type EntityQuery");
      }
    }

    internal EntityQuery(Expression expression, EntityQueryProxy proxy) {
      throw new System.Exception("The method or operation is not implemented.");
    }

    internal override EntityQueryProxy Proxy {
      get {
        return new EntityQueryProxy<T>(this);
      }
    }

    public new EntityQuery<T> AddIncludePaths(params string[] propertyPaths) {
      return (EntityQuery<T>)base.AddIncludePaths(propertyPaths);
    }

    public override object Clone() {
      return new EntityQuery<T>(this);
    }

    internal override EntityQuery GetServerQuery() {
      return new ServerEntityQuery(this);
    }

    System.Linq.IQueryable<TElement> System.Linq.IQueryProvider.CreateQuery<TElement>(Expression expression) {
      return new EntityQuery<TElement>(expression, this);
    }

    TResult System.Linq.IQueryProvider.Execute<TResult>(Expression expression) {
      var query = new EntityQuery<TResult>(expression, this);
      // A null result becomes default(TResult), e.g. 0 for an int count rather than a cast
      // failure.
      var result = ExecutingEntityManager.ExecuteQueryForObject(query);
      if (result == null) {
        return default(TResult);
      } else {
        return (TResult)result;
      }
    }

    IQueryable System.Linq.IQueryProvider.CreateQuery(Expression expression) {
      // Assumes the expression is a method call returning a generic type whose argument is the new
      // element type.
      var methCallExp = (MethodCallExpression)expression;
      Type retType = methCallExp.Method.ReturnType;
      Type genType = TypeFns.GetGenericArgument(retType);

      var obj = TypeFns.ConstructGenericInstance(typeof(EntityQuery<>), new Type[] { genType }, expression, this);
      return (IQueryable)obj;
    }

    object System.Linq.IQueryProvider.Execute(Expression expression) {
      var methCallExp = (MethodCallExpression)expression;
      Type retType = methCallExp.Method.ReturnType;

      var obj = TypeFns.ConstructGenericInstance(typeof(EntityQuery<>), new Type[] { retType }, expression, this);
      var result = ExecutingEntityManager.ExecuteQueryForObject((IEntityQuery)obj);
      return result;
    }

    public override System.Type ElementType {
      get { return typeof(T); }
    }

    IQueryProvider IQueryable.Provider {
      get { return this; }
    }

    public IEnumerator<T> GetEnumerator() {
      // Every enumeration runs the query again.
      var result = this.Execute();
      return result.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      var result = this.Execute();
      return result.GetEnumerator();
    }

    // Support for the 'OfType' method - needed for testing.
    public EntityQuery<TResult> OfType<TResult>() {
      return (EntityQuery<TResult>)Queryable.OfType<TResult>(this);
    }

    public EntityQuery<TResult> Cast<TResult>() {
      return (EntityQuery<TResult>)Queryable.Cast<TResult>(this);
    }

    internal override object ExecuteCacheQuery() {
      // Nested cache queries keep the flag set, so only the outermost call resets it in finally.
      if (ExecutingEntityManager.IsExecutingCacheQuery) {
        return ExecuteExpression();
      } else {
        try {
          ExecutingEntityManager.IsExecutingCacheQuery = true;
          return ExecuteExpression();
        } finally {
          ExecutingEntityManager.IsExecutingCacheQuery = false;
        }
      }
    }

    private object ExecuteExpression() {
      
      // following if statement is added to fix V1 bug, that was causing
      // EntityQuery.ToList() to fail, if the EntityQuery was returning string
      if (IsExecuteQuery) {
        var func = GetCompiledFunc<T>();
        return func(ExecutingEntityManager);
      } else {
        if (AnonymousFns.IsAnonymousType(typeof(T))) {
          // since anon types are basically all internal, they are sealed, even though we
          // wrapped them with a proxy class as we do for entities. This means that when we
          // try to construct a new instance of the proxy for a particular set of values, we
          // have to force the instantiation.
          var func =GetCompiledFunc<System.Collections.IEnumerable>();
          var typeInfo = DynamicTypeInfo.GetTypeInfo(typeof(T));
          var deconstructedList = AnonymousFns.DeconstructMany(func(ExecutingEntityManager), true, typeInfo.DynamicType);
          var list = AnonymousFns.ConstructMany(typeof(T), deconstructedList);
          return list
            .Cast<T>().ToList();
        } else {
          var func = GetCompiledFunc<IEnumerable<T>>();
          // Materialized so the result does not depend on the cache after the
          // IsExecutingCacheQuery flag is reset.
          return func(ExecutingEntityManager).ToList();
        }
      }
    }

    private Func<EntityManager,U> GetCompiledFunc<U>() {
      var proxy = GetExpressionWrapper();
      return proxy.GetCompiledFunc<U>();
    }


    private static EntityQuery<T> Cast(EntityQuery query) {
      var result = query as EntityQuery<T>;
      if (result == null) {
        throw new ArgumentException("query is not of type " + typeof(T), "query");
      }
      return result;
    }

    private Expression ProcessExpression(Expression e) {
      var methCallExp = e as MethodCallExpression;
      var returnType = methCallExp.Method.ReturnType;
      // not sure why this is needed - but this fixes V1 string query execution bug.
      if (returnType == typeof(String)) {
        IsExecuteQuery = true;
      } else {
        // Strings count as IEnumerable, so they are set apart above as single values.
        IsExecuteQuery = !typeof(IEnumerable).IsAssignableFrom(returnType);
      }
      var visitor = new QueryableTransformVisitor();
      var e2 = visitor.Visit(e);
      return e2;
    }

    private EntityQuery PrevQuery { get; set; }

  }


}
