using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.Linq {
  internal static class FilterOperatorExtensions {
    public static MethodInfo ToStringMethodInfo(this FilterOperator op) {
      string method;
      if (op == FilterOperator.StartsWith) {
        method = "StartsWith";
      } else if (op == FilterOperator.EndsWith) {
        method = "EndsWith";
      } else if (op == FilterOperator.Contains) {
        method = "Contains";
      } else {
        // A null return means the operator is not one of the string operators. Callers must check
        // this against IsStringOperator.
        return null;
      }
      return GetStringMethod(method);
    }

    private static MethodInfo GetStringMethod(string name) {
      // The lookup asks for the single-string overload, for example StartsWith(string), and not
      // the ones that take a comparison option.
      return typeof(string).GetMethod(name, new[] {typeof(string)});
    }

    public static bool IsExpressionOperator(this FilterOperator op) {
      return (op == FilterOperator.IsEqualTo)
          || (op == FilterOperator.IsNotEqualTo)
          || (op == FilterOperator.IsGreaterThan)
          || (op == FilterOperator.IsGreaterThanOrEqualTo)
          || (op == FilterOperator.IsLessThan)
          || (op == FilterOperator.IsLessThanOrEqualTo);
    }

    public static bool IsStringOperator(this FilterOperator op) {
      return (op == FilterOperator.StartsWith)
          || (op == FilterOperator.EndsWith)
          || (op == FilterOperator.Contains);
    }

    public static ExpressionType ToExpressionType(this FilterOperator op) {
      if (op == FilterOperator.IsEqualTo) {
        return ExpressionType.Equal;
      } else if (op == FilterOperator.IsNotEqualTo) {
        return ExpressionType.NotEqual;
      } else if (op == FilterOperator.IsGreaterThan) {
        return ExpressionType.GreaterThan;
      } else if (op == FilterOperator.IsGreaterThanOrEqualTo) {
        return ExpressionType.GreaterThanOrEqual;
      } else if (op == FilterOperator.IsLessThan) {
        return ExpressionType.LessThan;
      } else if (op == FilterOperator.IsLessThanOrEqualTo) {
        return ExpressionType.LessThanOrEqual;
      } else {
        // Only the six comparison operators accepted by IsExpressionOperator map to an expression
        // type. Any other operator throws here.
        throw new InvalidCastException();
      }
    }
  }

  /// <summary>
  /// Helper methods for constructing PredicateDescriptions and CompositePredicateDescriptions. 
  /// This class is especially useful when passing <see cref="LambdaPredicate"/>(s) to server-side predicateFilters via EntityQuery.
  /// </summary>
  /// <example>
  /// <code>var newExpr = PredicateBuilder.False&lt;User&gt;(); 
  ///var namePredicate = PredicateBuilder.Make&lt;User&gt;(u => u.Name.ToLower().StartsWith("foo"));
  ///var addressExpr = PredicateBuilder.Make&lt;User&gt;(u => u.Address.ToLower().StartsWith("bar"));
  ///newExpr = newExpr.Or(namePredicate);
  ///newExpr = newExpr.Or(addressExpr);
  ///query.Where(newExpr);</code>
  /// </example>
  public static class PredicateBuilder {
    /// <summary>
    /// Constructs a new PredicateDescription.
    /// </summary>
    /// <param name="type">Type being queried.</param>
    /// <param name="propertyName">Property name being queried.</param>
    /// <param name="filterOp">FilterOperator.</param>
    /// <param name="value">Value to filter by.</param>
    /// <returns></returns>
    public static PredicateDescription Make(Type type, string propertyName, FilterOperator filterOp, object value){
      // The final argument is passed as true to the PredicateDescription constructor.
      return new PredicateDescription(type, propertyName, filterOp, value, true);
    }
    
    /// <summary>
    /// Filters a baseQuery based on the provided predicateDescription.
    /// </summary>
    /// <param name="baseQuery">Linq queryable.</param>
    /// <param name="predicateDescription">Predicate.</param>
    /// <returns>Queryable with appended predicate.</returns>
    /// <example>
    /// <code>
    /// var query = new EntityQuery&lt;User&gt;();
    /// var filteredQuery = PredicateBuilder.FilterQuery(query, new PredicateDescription(typeof(User), "Name", FilterOperator.StartsWith, "B"));
    /// 
    /// //or
    /// var filteredQuery = PredicateBuilder.FilterQuery(query, PredicateDescription.Make(typeof(User), "Name", FilterOperator.StartsWith, "B"));
    /// 
    /// foreach( var q in filteredQuery) 
    ///   //results should all have names beginning with 'B'
    ///   //no call to database is made beyond this point.
    ///   ....
    /// </code>
    /// </example>    
    [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods")]
    public static IQueryable FilterQuery(IQueryable baseQuery, IPredicateDescription predicateDescription)
    {
      // The element type is read from the query's runtime generic type argument, not from
      // ElementType.
      var elementType = baseQuery.GetType().GetGenericArgument();
      var whereCallExpr =
        Expression.Call(typeof(Queryable), "Where", new[] { elementType }, new[] {baseQuery.Expression, predicateDescription.ToLambdaExpression()});
      var filteredQuery = baseQuery.Provider.CreateQuery(whereCallExpr);
      return filteredQuery;
    }

    /// <summary>
    /// Joins serializable predicates with an <see cref="LinqFilterOperator.And"/> operator.
    /// </summary>
    /// <param name="predicateDescriptions">PredicateDescriptions or LambdaPredicates to combine</param>
    /// <returns>Complex predicate joined with an <see cref="LinqFilterOperator.And"/> operator.</returns>
    public static CompositePredicateDescription And(params IPredicateDescription[] predicateDescriptions) {
      return new CompositePredicateDescription(PredicateDescriptionOperator.And, predicateDescriptions);
    }

    /// <summary>
    /// Joins serializable predicates with an <see cref="LinqFilterOperator.Or"/> operator.
    /// </summary>
    /// <param name="predicateDescriptions">PredicateDescriptions or LambdaPredicates to combine</param>
    /// <returns>Complex predicate joined with an <see cref="LinqFilterOperator.Or"/> operator.</returns>
    public static CompositePredicateDescription Or(params IPredicateDescription[] predicateDescriptions) {
      return new CompositePredicateDescription(PredicateDescriptionOperator.Or, predicateDescriptions);
    }

    /// <summary>
    /// <para>Creates a new Expression subclass.</para>
    /// Primarily used when calling extension methods for expression binary operations.
    /// </summary>
    /// <example>
    /// <code>var newExpr = PredicateBuilder.Make&lt;User&gt;(u => u.UserName == "Foo" || u.UserName=="Bar");</code>
    /// </example>
    /// <typeparam name="T">The entity type to be filtered.</typeparam>
    /// <param name="expr">Lambda expression filter.</param>
    /// <returns>Expression equvalent of the lambdaExpression, compatible with the And, and Or extension methods.</returns>
    public static Expression<Func<T, bool>> Make<T>(Expression<Func<T, bool>> expr) {
      // This returns the argument unchanged. It exists only so the compiler infers an expression
      // tree for the lambda.
      return expr;
    }

    /// <summary>
    /// Creates an expression equivalent to 'true'. Can be used to start a chain of expression binding, specifically with the Or extension method.
    /// </summary>
    /// <example>
    /// <code>var partialExpr = PredicateBuilder.True&lt;User&gt;().Or(u => u.UserName.Equals("Foo"));</code>
    /// </example>
    /// <typeparam name="T">The entity type to be filtered.</typeparam>
    /// <returns></returns>
    public static Expression<Func<T, bool>> True<T>() {
      var parmExpr = Expression.Parameter(typeof(T), "t");
      return Expression.Lambda<Func<T, bool>>(Expression.Constant(true, typeof(bool)), parmExpr);
    }

    /// <summary>
    /// Creates an expression equivalent to 'false'. Can be used to start a chain of expression binding, specifically with the And extension method.
    /// </summary>
    /// <example>
    /// <code>var partialExpr = PredicateBuilder.False&lt;User&gt;().And(u => u.UserName.Equals("Foo"));</code>
    /// </example>
    /// <typeparam name="T">The entity type to be filtered.</typeparam>
    /// <returns></returns>
    public static Expression<Func<T, bool>> False<T>() {
      var parmExpr = Expression.Parameter(typeof(T), "t");
      return Expression.Lambda<Func<T, bool>>(Expression.Constant(false, typeof(bool)), parmExpr);
    }

    /// <summary>
    /// Extension method to allow bitwise And computation of boolean expressions.
    /// </summary>
    /// <typeparam name="T">The entity type to be filtered.</typeparam>
    /// <param name="left">Left expression.</param>
    /// <param name="right">Right expression.</param>
    /// <returns>A new lambda expression equivalent to `left And right`</returns>
    public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right) {
      if (left == null) { throw new ArgumentNullException("left"); }
      // A null right side leaves left unchanged, while a null left side throws.
      if (right == null) { return left; }
      // The right lambda has its own parameter object, so its body is rewritten to use left's
      // parameter. Without this the combined lambda would reference an unbound parameter.
      var rightBody = TranslateBody(left, right);
      // AndAlso short-circuits, so the right body is skipped when the left is false.
      var andExpr = Expression.AndAlso(left.Body, rightBody);
      return ToLambda<T>(andExpr, left.Parameters);
    }

    /// <summary>
    /// Extension method to allow bitwise Or computation of boolean expressions
    /// </summary>
    /// <typeparam name="T">The entity type to be filtered.</typeparam>
    /// <param name="left">Left expression.</param>
    /// <param name="right">Right expression.</param>
    /// <returns>A new lambda expression equivalent to `left Or right`</returns>
    public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right) {
      if (left == null) { throw new ArgumentNullException("left"); }
      if (right == null) { return left; }
      var rightBody = TranslateBody(left, right);
      // OrElse short-circuits, so the right body is skipped once the left is true.
      var orExpr = Expression.OrElse(left.Body, rightBody);
      return ToLambda<T>(orExpr, left.Parameters);
    }

    /// <summary>
    /// Extension method to allow bitwise And computation of boolean expressions
    /// </summary>
    /// <typeparam name="T">The entity type to be filtered.</typeparam>
    /// <param name="expressions">An array of lambda expressions to be AND'd</param>
    /// <returns>A new lambda expression comprised of all the provided expressions AND'd together.</returns>
    public static Expression<Func<T, bool>> And<T>(params Expression<Func<T, bool>>[] expressions) {
      // An empty array is reported as ArgumentNullException, the same as null.
      if (expressions == null || !expressions.Any()) { throw new ArgumentNullException("expressions"); }
      var left = expressions.First();
      // This is a lazy iterator, consumed once by the loop below. The first expression's parameter
      // becomes the parameter for all the others.
      var bodies = TranslateBodies(left, expressions.Skip(1).Cast<LambdaExpression>());
      var newExpr = left.Body;
      foreach (var expr in bodies) {
        // The result is left-nested. For a, b and c it gives ((a && b) && c).
        newExpr = Expression.AndAlso(newExpr, expr);
      }
      return ToLambda<T>(newExpr, left.Parameters);
    }

    /// <summary>
    /// Extension method to allow bitwise Or computation of boolean expressions
    /// </summary>
    /// <typeparam name="T">The entity type to be filtered.</typeparam>
    /// <param name="expressions">An array of lambda expressions to be OR'd</param>
    /// <returns>A new lambda expression comprised of all the provided expressions OR'd together.</returns>
    public static Expression<Func<T, bool>> Or<T>(params Expression<Func<T, bool>>[] expressions) {
      if (expressions == null || !expressions.Any()) { throw new ArgumentNullException("expressions"); }
      var left = expressions.First();
      var bodies = TranslateBodies(left, expressions.Skip(1).Cast<LambdaExpression>());
      var newExpr = left.Body;
      foreach (var expr in bodies) {
        // The result is left-nested. For a, b and c it gives ((a || b) || c).
        newExpr = Expression.OrElse(newExpr, expr);
      }
      return ToLambda<T>(newExpr, left.Parameters);
    }

    /// <summary>
    /// Extension method to allow 'Not' expressions.
    /// </summary>
    /// <typeparam name="T">The entity type to be filtered.</typeparam>
    /// <param name="expr">Lambda expression filter.</param>
    /// <returns>Lambda expression equivalent to `Not exp`</returns>
    public static Expression<Func<T, bool>> Not<T>(Expression<Func<T, bool>> expr) {
      // A null expr throws here with NullReferenceException, not ArgumentNullException.
      var notExpr = Expression.Not(expr.Body);
      return ToLambda<T>(notExpr, expr.Parameters);
    }

    private static Expression TranslateBody(LambdaExpression left, LambdaExpression right) {
      // due to rebinding, we need to feed it the newly bound parameter
      var visitor = new ParameterReplacementVisitor();
      // Only the first parameter is mapped, so this is meant for single-parameter predicates.
      visitor.ParameterMap.Add(right.Parameters.First(), left.Parameters.First());
      var result = visitor.Visit(right.Body);
      return result;
    }
    
    private static IEnumerable<Expression> TranslateBodies(LambdaExpression left, IEnumerable<LambdaExpression> expressions) {
      var visitor = new ParameterReplacementVisitor();
      var leftParameter = left.Parameters.First();
      foreach (var expr in expressions) {
        // due to rebinding, we need to feed it the newly bound parameter
        visitor.ParameterMap.Add(expr.Parameters.First(), leftParameter);
        yield return visitor.Visit( expr.Body);
        visitor.ParameterMap.Clear();
      }
    }
    private static Expression<Func<T, bool>> ToLambda<T>(Expression compositeExpr,  IEnumerable<ParameterExpression> parameters) {
      return Expression.Lambda<Func<T, bool>>(compositeExpr, parameters.ToArray());
    }

  }
}
