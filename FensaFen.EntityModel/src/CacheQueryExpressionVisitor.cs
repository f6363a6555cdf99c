using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Turns the expression of an <see cref="EntityQuery{T}"/> into one that runs against the entities
  /// in an <see cref="EntityManager"/>'s cache: each query root becomes the cached entities of its
  /// type (added, unchanged and modified ones) read from the manager parameter, and string and Guid
  /// comparisons follow the <see cref="CacheQueryOptions"/>.
  /// </summary>
  internal class CacheQueryExpressionVisitor : System.Linq.Expressions.ExpressionVisitor {

    public CacheQueryExpressionVisitor(CacheQueryOptions cacheQueryOptions, ParameterExpression entityManagerParameter) {
      _options = cacheQueryOptions ?? CacheQueryOptions.Default;
      _entityManagerParameter = entityManagerParameter;
    }

    /// <summary>
    /// The cached entities of type T that a query sees.
    /// </summary>
    public static IQueryable<T> GetCachedEntities<T>(EntityManager entityManager) {
      return entityManager.FindEntities(typeof(T), EntityState.Unchanged | EntityState.Added | EntityState.Modified)
        .Cast<T>().ToList().AsQueryable();
    }

    protected override Expression VisitConstant(ConstantExpression node) {
      Type entityType = null;
      var proxy = node.Value as EntityQueryProxy;
      if (proxy != null) {
        entityType = proxy.EntityType;
      } else {
        var query = node.Value as EntityQuery;
        if (query != null) entityType = query.QueryableType;
      }
      if (entityType == null) return base.VisitConstant(node);
      var method = __getCachedEntitiesMethod.MakeGenericMethod(entityType);
      return Expression.Call(method, _entityManagerParameter);
    }

    protected override Expression VisitBinary(BinaryExpression node) {
      if (node.Left.Type == typeof(string) && node.Right.Type == typeof(string) &&
          (node.NodeType == ExpressionType.Equal || node.NodeType == ExpressionType.NotEqual) &&
          _options.StringComparison != StringComparison.Ordinal) {
        Expression equals = Expression.Call(__stringEqualsMethod, Visit(node.Left), Visit(node.Right),
          Expression.Constant(_options.StringComparison));
        return node.NodeType == ExpressionType.Equal ? equals : Expression.Not(equals);
      }
      return base.VisitBinary(node);
    }

    protected override Expression VisitMethodCall(MethodCallExpression node) {
      var method = node.Method;
      if (method.DeclaringType == typeof(string) && !method.IsStatic && node.Arguments.Count == 1
          && node.Arguments[0].Type == typeof(string)
          && (method.Name == "StartsWith" || method.Name == "EndsWith" || method.Name == "Contains")) {
        // A null string never matches, as in the data source.
        var target = Visit(node.Object);
        var arg = Visit(node.Arguments[0]);
        var comparison = Expression.Constant(_options.StringComparison);
        Expression call;
        if (method.Name == "Contains") {
          call = Expression.GreaterThanOrEqual(
            Expression.Call(target, typeof(string).GetMethod("IndexOf", new[] { typeof(string), typeof(StringComparison) }), arg, comparison),
            Expression.Constant(0));
        } else {
          call = Expression.Call(target, typeof(string).GetMethod(method.Name, new[] { typeof(string), typeof(StringComparison) }), arg, comparison);
        }
        return Expression.AndAlso(Expression.NotEqual(target, Expression.Constant(null, typeof(string))), call);
      }
      if (_options.GuidOrdering == GuidOrdering.SqlServer && method.DeclaringType == typeof(Queryable)
          && node.Arguments.Count == 2 && __orderingMethodNames.Contains(method.Name)
          && method.GetGenericArguments()[1] == typeof(Guid)) {
        var genericArgs = method.GetGenericArguments();
        var withComparer = typeof(Queryable).GetMethods()
          .First(m => m.Name == method.Name && m.GetParameters().Length == 3)
          .MakeGenericMethod(genericArgs);
        return Expression.Call(withComparer, Visit(node.Arguments[0]), Visit(node.Arguments[1]),
          Expression.Constant(new SqlServerGuidComparer(), typeof(IComparer<Guid>)));
      }
      return base.VisitMethodCall(node);
    }

    private static readonly MethodInfo __getCachedEntitiesMethod =
      typeof(CacheQueryExpressionVisitor).GetMethod("GetCachedEntities", BindingFlags.Public | BindingFlags.Static);

    private static readonly MethodInfo __stringEqualsMethod =
      typeof(string).GetMethod("Equals", new[] { typeof(string), typeof(string), typeof(StringComparison) });

    private static readonly string[] __orderingMethodNames = { "OrderBy", "OrderByDescending", "ThenBy", "ThenByDescending" };

    private CacheQueryOptions _options;
    private ParameterExpression _entityManagerParameter;
  }
}
