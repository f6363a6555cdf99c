using System;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Linq;
using System.Reflection;
using FensaFen.EntityModel;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Specifies a filter to be applied to a specific type whenever that type is the root of a query.
  /// </summary>
  /// <remarks>
  /// EntityQueryFilterCollection instances may be applied to a <see cref="EntityManager" /> instance.
  /// When they are applied, they will be used to modify any queries that contain the specified types.
  /// </remarks>
  public class EntityQueryFilterCollection {
    public EntityQueryFilterCollection() {
    }

    public void AddFilter<T>(Func<IQueryable<T>, IQueryable<T>> transformFunc, bool canReplaceIfAlreadyExists = false) where T : class {
      // The transform must return an EntityQuery<T>, or this cast throws; any Select that changes
      // the element type fails here.
      var query = (EntityQuery<T>)transformFunc(new EntityQuery<T>()); ;
      AddOrReplace(typeof(T), query, canReplaceIfAlreadyExists);
    }

    public void AddFilter(Type type, Func<IQueryable, IQueryable> transformFunc, bool canReplaceIfAlreadyExists = false) {
      var query = (EntityQuery)transformFunc((IQueryable)EntityQuery.Create(type));
      AddOrReplace(type, query, canReplaceIfAlreadyExists);
    }

    public void AddFilter(IPredicateDescription pd, bool canReplaceIfAlreadyExists = false) {
      Func<IQueryable, IQueryable> transformFunc = iq => iq.FilterQuery(pd);
      AddFilter(pd.InstanceType, transformFunc, canReplaceIfAlreadyExists);
    }

    private void AddOrReplace(Type type, EntityQuery newQuery, bool canReplaceIfAlreadyExists) {
      if (canReplaceIfAlreadyExists) {
        // With canReplaceIfAlreadyExists set, the new filter silently overwrites any existing one
        // for the type.
        _map[type] = newQuery;
      } else {
        if (_map.ContainsKey(type)) {
          throw new ArgumentException("A filter for type:" + type.ToString() + " already exists within this EntityQueryFilterCollection");
        }
        _map.Add(type, newQuery);
      }
    }

    public EntityQuery GetFilterQueryForType(Type t) {
      EntityQuery query = null;
      // Lookup uses the exact type; filters registered on a base type or interface do not apply to
      // derived types.
      _map.TryGetValue(t, out query);
      return query;
    }

    private System.Collections.Generic.Dictionary<Type, EntityQuery> _map = new System.Collections.Generic.Dictionary<Type, EntityQuery>();
  }

  internal class EntityQueryFilterVisitor : LocalizingExpressionVisitor {
    public EntityQueryFilterVisitor()
      : base() {
      Filters = new EntityQueryFilterCollection();
      // Only this constructor registers the RelatedEntityList mapping; a visitor built from an
      // existing filter collection does not.
      TypeTranslator.AddMapping(typeof(RelatedEntityList<>), typeof(IEnumerable<>));
    }

    public EntityQueryFilterVisitor(EntityQueryFilterCollection filters)
      : base() {
      Filters = filters;
    }

    public void AddFilter<T>(Func<IQueryable<T>, IQueryable<T>> filter) where T:class {
      Filters.AddFilter(filter, false);
    }

    public EntityQuery FilterQuery(EntityQuery query) {
      EntityQuery retQuery;
      // Server queries are rewritten in place, so the caller's instance changes; every other query
      // is cloned first.
      if (query is ServerEntityQuery) {
        // don't clone
        retQuery = query;
      } else {
        retQuery = (EntityQuery)query.Clone();
      }
      var expr = Visit(retQuery.Expression);
      retQuery.Expression = expr;
      return retQuery;
    }




    public EntityQueryFilterCollection Filters { get; private set; }

    protected override Expression VisitConstant(ConstantExpression ce) {
      EntityQuery query;
      var entityQueryProxy = ce.Value as EntityQueryProxy;
      
      if (entityQueryProxy != null) {
        query = Filters.GetFilterQueryForType(entityQueryProxy.EntityType);
        if (query != null) {
          // Proxies are swapped for the server form of the filter query, while plain EntityQuery
          // constants receive the filter expression itself.
          query = query.GetServerQuery();
          return query.Expression;
        }
      }
      var eq = ce.Value as EntityQuery;
      if (eq != null) {
        query = Filters.GetFilterQueryForType(eq.QueryableType);
        if (query != null) {
          return query.Expression;
        }
      }
      return base.VisitConstant(ce);
    }

    protected override Expression VisitMemberAccess 
    (MemberExpression me, Expression expr) {
      // Collection navigation whose elements are entities gets the element type's filter appended
      // as an Enumerable call.
      if (typeof(IEnumerable).IsAssignableFrom(me.Type)) {
        var elementType = TypeFns.GetElementType(me.Type);
        if (typeof(IEntity).IsAssignableFrom(elementType)) {
          var query = Filters.GetFilterQueryForType(elementType);
          if (query != null) {
            // Skip the projection input expression and get the true filter expression body
            return ModifyExpression(me, query.Expression);
          }
        }
      }
      return base.VisitMemberAccess(me, expr);
    }

    private Expression ModifyExpression(MemberExpression memberExpression, Expression fqExpression) {
      var fqMce = fqExpression as MethodCallExpression;
      // A single generic argument is required, so the filter may be only a method such as Where
      // that keeps the element type.
      if (fqMce.Method.GetGenericArguments().Count() != 1) {
        throw new Exception("Invalid filter expression: Unable to apply a filter expression that is a projection or changes the return type of the expression.");
      }
      // Argument 1 is the quoted lambda of the outer call; unwrapping the quote lets Enumerable
      // accept it as a delegate expression. Inner calls of the filter are carried over recursively.
      var lambda = (fqMce.Arguments[1] as UnaryExpression).Operand;
      
      // Overload resolution for .Where doesn't support passing a lambda expression.
      // instead we need copy over any inner 'MakeGenericType' and create a new "MakeGenericType" for the 'memberExpression.Type.
      Expression source = fqMce.Arguments[0] is MethodCallExpression ? ModifyExpression(memberExpression, fqMce.Arguments[0]) : memberExpression;
      var args = Enumerable.Empty<Expression>().Concat(source).Concat(lambda);
      var fqReturnType = fqMce.Method.ReturnType.GetGenericArguments()[0];    // IQueryable<T>
      // Takes the first Enumerable overload whose name matches, so the overload picked depends on
      // reflection order.
      var method = typeof(System.Linq.Enumerable).GetMethods().Where(mi => mi.Name == fqMce.Method.Name).First();
      var genericMethod = method.MakeGenericMethod(new Type[] { fqReturnType });
      
      var mce = Expression.Call(fqMce.Object, genericMethod, args);

      return mce;
    }
  }
}
