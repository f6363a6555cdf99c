using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using FensaFen.Core;

namespace FensaFen.Linq
{
  /// <summary>
  /// Static class for building <see cref="PredicateDescription"/> instances.
  /// </summary>
  public static class PredicateBuilder
  {
    /// <summary>
    /// Make a simple predicate for the specified base type.
    /// </summary>
    /// <param name="type">The base type against which this predicate will be run.</param>
    /// <param name="propertyName">The name of the property that this predicate will evaluate.</param>
    /// <param name="filterOp">The <see cref="FilterOperator"/> to use.</param>
    /// <param name="value">The value to evaluate the property for.</param>
    /// <returns>The new <see cref="PredicateDescription"/> instance.</returns>
    public static PredicateDescription Make(Type type, String propertyName, FilterOperator filterOp, Object value) {
      // The final true is passed through unchanged to PredicateDescription; only this builder
      // fixes it.
      return new PredicateDescription(type, propertyName, filterOp, value, true);
    }

    /// <summary>
    /// Make a simple predicate.
    /// </summary>
    /// <param name="propertyName">The name of the property that this predicate will evaluate.</param>
    /// <param name="filterOp">The <see cref="FilterOperator"/> to use.</param>
    /// <param name="value">The value to evaluate the property for.</param>
    /// <returns>The new <see cref="PredicateDescription"/> instance.</returns>
    public static PredicateDescription Make(String propertyName, FilterOperator filterOp, Object value) {
      return new PredicateDescription(propertyName, filterOp, value, true);
    }

    /// <summary>
    /// Compose a type-specific filter onto a query that has been expressed as a base Linq <c>IQueryable</c>.
    /// </summary>
    /// <param name="baseQuery">A query that has been written in Linq as a <c>IQueryable</c>.</param>
    /// <param name="predicateDescription">Predicate to apply</param>
    /// <returns>An <c>IQueryable</c> that has the type specific filter applied.</returns>
    public static IQueryable FilterQuery(this IQueryable baseQuery, IPredicateDescription predicateDescription) {
      // The query's element type is read from the runtime type of the query object, so the
      // filter's lambda must take that same type as its parameter or Expression.Call cannot bind
      // Queryable.Where.
      var genericType = TypeFns.GetGenericArgument(baseQuery.GetType());
      // The Where call is built on the query's own expression tree and passes the lambda unquoted; the
      // result is built by the provider, not executed here.
      var whereExpr = Expression.Call(typeof(Queryable), "Where", new[] { genericType },
        baseQuery.Expression, predicateDescription.ToLambdaExpression());

      // CreateQuery lets the original provider own the filtered query, so a database provider can
      // translate the new Where along with the rest.
      return baseQuery.Provider.CreateQuery(whereExpr);
    }

    /// <summary>
    /// Makes a composite description that contains a set of predicate descriptions combined by the "and" operator.
    /// </summary>
    /// <param name="predicateDescriptions">The predicate descriptions that are to be and-ed together.</param>
    /// <returns>The new <see cref="CompositePredicateDescription"/> instance.</returns>
    public static CompositePredicateDescription And(params IPredicateDescription[] predicateDescriptions) {
      // An empty argument list still yields a composite; how it evaluates is left to
      // CompositePredicateDescription.
      return new CompositePredicateDescription(PredicateDescriptionOperator.And, predicateDescriptions);
    }

    /// <summary>
    /// Makes a composite description that contains a set of predicate descriptions combined by the "or" operator.
    /// </summary>
    /// <param name="predicateDescriptions">The predicate descriptions that are to be or-ed together.</param>
    /// <returns>The new <see cref="CompositePredicateDescription"/> instance.</returns>
    public static CompositePredicateDescription Or(params IPredicateDescription[] predicateDescriptions) {
      return new CompositePredicateDescription(PredicateDescriptionOperator.Or, predicateDescriptions);
    }

    /// <summary>
    /// Creates a <see cref="System.Linq.Expressions.Expression"/> for a predicate with specified parameters.
    /// </summary>
    /// <typeparam name="T">Type for the predicate to operate on</typeparam>
    /// <param name="expr">Function to apply to the predicate parameters</param>
    /// <returns>Expression for this predicate</returns>
    /// <remarks>
    /// Makes composing queries easier by making the type of the predicate parameter work well
    /// with IDE lambda expression intellisense.
    /// </remarks>
    public static Expression<Func<T, Boolean>> Make<T>(Expression<Func<T, Boolean>> expr) {
      // Returns the argument as it is; the generic signature only lets the compiler infer the
      // lambda's parameter type.
      return expr;
    }

    /// <summary>
    /// Returns a <see cref="System.Linq.Expressions.Expression"/> for a predicate with parameters that always returns <c>true</c>.
    /// Use this to start composition of a predicate query that combines multiple predicates using the Or operator."
    /// </summary>
    /// <typeparam name="T">Type for the predicate to operate on</typeparam>
    /// <returns>Expression for this predicate which always returns true</returns>
    public static Expression<Func<T, Boolean>> True<T>() {
      // The constant ignores the parameter, so the name "t" only matters for display.
      var parameter = Expression.Parameter(typeof(T), "t");
      return Expression.Lambda<Func<T, Boolean>>(Expression.Constant(true, typeof(Boolean)), parameter);
    }

    /// <summary>
    /// Returns a <see cref="System.Linq.Expressions.Expression"/> for a predicate with parameters that always returns <c>false</c>.
    /// Use this to start composition of a predicate query that combines multiple predicates using the And operator."
    /// </summary>
    /// <typeparam name="T">Type for the predicate to operate on</typeparam>
    /// <returns>Expression for this predicate which always returns false</returns>
    public static Expression<Func<T, Boolean>> False<T>() {
      var parameter = Expression.Parameter(typeof(T), "t");
      return Expression.Lambda<Func<T, Boolean>>(Expression.Constant(false, typeof(Boolean)), parameter);
    }

    /// <summary>
    /// Composes the given right hand side expression with this one using the conditional
    /// "and" operator.
    /// </summary>
    /// <typeparam name="T">Type for the common expression parameter</typeparam>
    /// <param name="left">This expression</param>
    /// <param name="right">Right hand side expression</param>
    /// <returns>A new expression combines the two expressions with a conditional "and"</returns>
    /// <remarks>
    /// The Linq expression must have one parameter; the function being called can have
    /// any number of parameters.
    /// 
    /// An example useage is the following:
    /// <code>
    /// var pred = p => p.Lname.Contains("Foo") || p.Lname.Contains("Bar");
    /// var pred2 = p => p.DepartmentName == "1234" && p.Salary >= 75000;
    /// var composedPred = pred.And(pred2);
    /// var isMatch = composedPred.Compile();
    /// var isTrue = isMatch(new Employee { Lname = "Foobar", DepartmentName = "1234", Salary = 100050 } );
    /// </code>
    /// </remarks>
    public static Expression<Func<T, Boolean>> And<T>(this Expression<Func<T, Boolean>> left, Expression<Func<T, Boolean>> right) {
      // Only left is required, because its parameter becomes the parameter of the result.
      if (left == null) {
        throw new ArgumentNullException("left");
      }
      // A null right leaves the left predicate unchanged, so callers can fold in optional
      // conditions.
      if (right == null) {
        return left;
      }

      // The right body must be rewritten to use the left parameter; without it the combined lambda
      // would refer to a parameter it does not declare and fail when compiled.
      var rightBody = TranslateBody(left, right);
      var composed = Expression.AndAlso(left.Body, rightBody);
      // The result reuses the left parameter list, so only the left lambda's single parameter
      // survives.
      return ToLambda<T>(composed, left.Parameters);
    }

    /// <summary>
    /// Composes the given right hand side with this one using the conditional
    /// "or" operator.
    /// </summary>
    /// <typeparam name="T">Type for the common expression parameter</typeparam>
    /// <param name="left">This expression</param>
    /// <param name="right">Right hand side expression</param>
    /// <returns>A new expression combines the two expressions with a conditional "or"</returns>
    /// <remarks>
    /// The Linq expression must have one parameter; the function being called can have
    /// any number of parameters.
    /// 
    /// An example useage is the following:
    /// <code>
    /// var pred = p => p.Lname.Contains("Foo") || p.Lname.Contains("Bar");
    /// var pred2 = p => p.DepartmentName == "1234" && p.Salary >= 75000;
    /// var composedPred = pred.Or(pred2);
    /// var isMatch = composedPred.Compile();
    /// var isTrue = isMatch(new Employee { Lname = "Foobar", DepartmentName = "1234", Salary = 100050 });
    /// </code>
    /// </remarks>
    public static Expression<Func<T, Boolean>> Or<T>(this Expression<Func<T, Boolean>> left, Expression<Func<T, Boolean>> right) {
      // Same rules as And: left is required and supplies the parameter, a null right returns left.
      if (left == null) {
        throw new ArgumentNullException("left");
      }
      if (right == null) {
        return left;
      }

      // Rebinding the right parameter is needed here for the same reason as in And.
      var rightBody = TranslateBody(left, right);
      var composed = Expression.OrElse(left.Body, rightBody);
      return ToLambda<T>(composed, left.Parameters);
    }

    /// <summary>
    /// Composes all the given lambda expressions with each other using the conditional
    /// "and" operator.
    /// </summary>
    /// <typeparam name="T">Type for the common expression parameter</typeparam>
    /// <param name="expressions">
    /// Each item in the sequence is expected to be a lambda expression.
    /// The parameters of all expressions in the sequence must be the same type.
    /// The parameters of all expressions in the sequence can be different names.
    /// </param>
    /// <returns>A new lambda expression that returns the results of each given expression
    /// and'ed together in sequence</returns>
    public static Expression<Func<T, Boolean>> And<T>(params Expression<Func<T, Boolean>>[] expressions) {
      // An empty array is rejected with ArgumentNullException as well, since no first expression
      // exists to supply the parameter.
      if (expressions == null || !expressions.Any()) {
        throw new ArgumentNullException("expressions");
      }

      var first = expressions.First();
      // Each later lambda is rebound to the first lambda's parameter, so parameter names may
      // differ between items.
      var rightExprs = TranslateBodies(first, expressions.Skip(1).Cast<LambdaExpression>());
      var composed = first.Body;
      // Folding left to right nests the result as ((a && b) && c), keeping short-circuit order
      // equal to array order.
      foreach (var expr in rightExprs) {
        composed = Expression.AndAlso(composed, expr);
      }
      return ToLambda<T>(composed, first.Parameters);
    }

    /// <summary>
    /// Composes all the given lambda expressions with each other using the conditional
    /// "or" operator.
    /// </summary>
    /// <typeparam name="T">Type for the common expression parameter</typeparam>
    /// <param name="expressions">
    /// Each item in the sequence is expected to be a lambda expression.
    /// The parameters of all expressions in the sequence must be the same type.
    /// The parameters of all expressions in the sequence can be different names.
    /// </param>
    /// <returns>A new lambda expression that returns the results of each given expression
    /// or'ed together in sequence</returns>
    public static Expression<Func<T, Boolean>> Or<T>(params Expression<Func<T, Boolean>>[] expressions) {
      // Rejected for the same reason as And: the first expression supplies the parameter.
      if (expressions == null || !expressions.Any()) {
        throw new ArgumentNullException("expressions");
      }

      var first = expressions.First();
      var rightExprs = TranslateBodies(first, expressions.Skip(1).Cast<LambdaExpression>());
      var composed = first.Body;
      // Folds as ((a || b) || c), evaluated in array order.
      foreach (var expr in rightExprs) {
        composed = Expression.OrElse(composed, expr);
      }
      return ToLambda<T>(composed, first.Parameters);
    }

    /// <summary>
    /// Negates the predicate.
    /// </summary>
    /// <typeparam name="T">Type for the common expression parameter</typeparam>
    /// <param name="expr">Expression to negate</param>
    public static Expression<Func<T, Boolean>> Not<T>(Expression<Func<T, Boolean>> expr) {
      // Only the body is negated; the original parameters are reused, so no rebinding is needed.
      var notExpr = Expression.Not(expr.Body);
      return ToLambda<T>(notExpr, expr.Parameters);
    }

    static Expression TranslateBody(LambdaExpression left, LambdaExpression right) {
      // Only the first parameter of each lambda is mapped, matching the one-parameter Func<T,
      // Boolean> used by every caller here.
      var map = new ParameterReplacementVisitor { ParameterMap = { { right.Parameters.First(), left.Parameters.First() } } };
      var rightBody = map.Visit(right.Body);
      return rightBody;
    }

    static IEnumerable<Expression> TranslateBodies(LambdaExpression left, IEnumerable<LambdaExpression> expressions) {
      var visitor = new ParameterReplacementVisitor();
      var leftParameter = left.Parameters.First();
      // The sequence is lazy, so each body is rewritten only when enumerated by the caller's loop.
      foreach (var expr in expressions) {
        // The map holds one entry at a time and is cleared after each body, so Add never sees a
        // duplicate key when the same lambda appears twice.
        visitor.ParameterMap.Add(expr.Parameters.First(), leftParameter);
        yield return visitor.Visit(expr.Body);
        visitor.ParameterMap.Clear();
      }
    }

    static Expression<Func<T, Boolean>> ToLambda<T>(Expression compositeExpr, IEnumerable<ParameterExpression> parameters) {
      // ToArray captures the parameters so the lambda does not hold on to the caller's
      // enumeration.
      return Expression.Lambda<Func<T, Boolean>>(compositeExpr, parameters.ToArray());
    }

  }
}
