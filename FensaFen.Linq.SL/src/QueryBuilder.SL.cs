using System;
using System.Linq;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;

using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// Utility class encapsulation various methods useful for manipulating strongly typed queries.
  /// </summary>
  public static class QueryBuilder {

    /// <summary>
    /// Strongly typed utility method executes a <see cref="System.Linq.Queryable.Take" /> method call against a query.
    /// </summary>
    public static TQuery Take<TQuery>(TQuery query, Int32 count) where TQuery : IQueryable {
      var result = query.TakeSkip(QueryVerb.Take, count);
      return result;
    }

    /// <summary>
    /// Strongly typed utility method executes a <see cref="System.Linq.Queryable.Skip" /> method call against a query.
    /// </summary>
    public static TQuery Skip<TQuery>(TQuery query, Int32 count) where TQuery : IQueryable {
      var result = query.TakeSkip(QueryVerb.Skip, count);
      return result;
    }

    private static TQuery TakeSkip<TQuery>(this TQuery query, QueryVerb takeSkip, Int32 count) where TQuery : IQueryable {
      // The element type comes from the query's run-time type, not from TQuery.
      var elemType = TypeFns.GetGenericArgument(query.GetType());
      // The enum member name is used as the Queryable method name, so Take and Skip must not be
      // renamed.
      var methodName = takeSkip.ToString();

      Expression expr = Expression.Call(typeof(System.Linq.Queryable), methodName, new Type[] {elemType},
        Expression.Constant(query), Expression.Constant(count));

      var newQuery = query.Provider.CreateQuery(expr);
      // This throws if the provider's query is not assignable to TQuery.
      return (TQuery) newQuery;
    }

    private enum QueryVerb {
      Take = 1,
      Skip = 2
    }



  }
}
