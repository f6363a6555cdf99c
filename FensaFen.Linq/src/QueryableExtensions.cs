using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// Extensions enabling a <see cref="System.Linq.IQueryable" /> (typed or not) to be
  /// filtered by an <see cref="IPredicateDescription" />, ordered by an <see cref="ISortSelector" />
  /// and projected or grouped by an <see cref="IProjectionSelector" />.
  /// </summary>
  /// <remarks>
  /// Each method composes the matching <see cref="System.Linq.Queryable"/> call onto the source's
  /// expression and hands it to the source's own provider, so the result is of the same query kind
  /// as the source. A description or selector without an instance type yet takes the query's element type.
  /// </remarks>
  public static class QueryableExtensions {

    #region IPredicateDescription

    /// <summary>
    /// Filters a <see cref="System.Linq.IQueryable" /> by an <see cref="IPredicateDescription" />.
    /// </summary>
    public static IQueryable Where(this IQueryable source, IPredicateDescription predicateDescription) {
      return CreateQuery(source, "Where", predicateDescription);
    }

    /// <summary>
    /// Filters a strongly typed <see cref="System.Linq.IQueryable&lt;TSource&gt;" /> by an <see cref="IPredicateDescription" />.
    /// </summary>
    public static IQueryable<TSource> Where<TSource>(this IQueryable<TSource> source, IPredicateDescription predicateDescription) {
      return System.Linq.Queryable.Where(source, predicateDescription.ToPredicate<TSource>());
    }

    /// <summary>
    /// Whether every element of the query satisfies the <see cref="IPredicateDescription" />; runs the query.
    /// </summary>
    public static bool All(this IQueryable source, IPredicateDescription predicateDescription) {
      return (bool)Execute(source, "All", predicateDescription);
    }

    /// <summary>
    /// Whether the query returns any element; runs the query.
    /// </summary>
    public static bool Any(this IQueryable source) {
      return (bool)Execute(source, "Any");
    }

    /// <summary>
    /// Whether any element of the query satisfies the <see cref="IPredicateDescription" />; runs the query.
    /// </summary>
    public static bool Any(this IQueryable source, IPredicateDescription predicateDescription) {
      return (bool)Execute(source, "Any", predicateDescription);
    }

    /// <summary>
    /// The number of elements the query returns; runs the query.
    /// </summary>
    public static int Count(this IQueryable source) {
      return (int)Execute(source, "Count");
    }

    /// <summary>
    /// The number of elements of the query that satisfy the <see cref="IPredicateDescription" />; runs the query.
    /// </summary>
    public static int Count(this IQueryable source, IPredicateDescription predicateDescription) {
      return (int)Execute(source, "Count", predicateDescription);
    }

    #endregion

    #region ISortSelector

    /// <summary>
    /// Orders a <see cref="System.Linq.IQueryable" /> by an <see cref="ISortSelector" />; each
    /// further sort of a <see cref="CompositeSortSelector"/> becomes a ThenBy.
    /// </summary>
    public static IOrderedQueryable OrderBySelector(this IQueryable source, ISortSelector sortSelector) {
      return (IOrderedQueryable)ApplySortSelector(source, sortSelector, true);
    }

    /// <summary>
    /// Orders a strongly typed <see cref="System.Linq.IQueryable&lt;TSource&gt;" /> by an <see cref="ISortSelector" />.
    /// </summary>
    public static IOrderedQueryable<TSource> OrderBySelector<TSource>(this IQueryable<TSource> source, ISortSelector sortSelector) {
      return (IOrderedQueryable<TSource>)ApplySortSelector(source, sortSelector, true);
    }

    /// <summary>
    /// Adds the sorts of an <see cref="ISortSelector" /> (all as ThenBy) to an ordered query.
    /// </summary>
    public static IOrderedQueryable<TSource> ThenBySelector<TSource>(this IOrderedQueryable<TSource> source, ISortSelector sortSelector) {
      return (IOrderedQueryable<TSource>)ApplySortSelector(source, sortSelector, false);
    }

    #endregion

    #region IProjectionSelector

    /// <summary>
    /// Projects each element of a <see cref="System.Linq.IQueryable" /> through an <see cref="IProjectionSelector" />.
    /// </summary>
    public static IQueryable Select(this IQueryable source, IProjectionSelector selector) {
      var lambda = GetProjectionLambda(source, selector, null);
      return CreateQuery(source, "Select", new[] { source.ElementType, lambda.Body.Type }, lambda);
    }

    /// <summary>
    /// Projects each element of a strongly typed <see cref="System.Linq.IQueryable&lt;TSource&gt;" /> through an <see cref="IProjectionSelector" />.
    /// </summary>
    public static IQueryable Select<TSource>(this IQueryable<TSource> source, IProjectionSelector selector) {
      return Select((IQueryable)source, selector);
    }

    /// <summary>
    /// Projects each element to a sequence through an <see cref="IProjectionSelector" /> and flattens the sequences.
    /// </summary>
    public static IQueryable SelectMany(this IQueryable source, IProjectionSelector selector) {
      UpdateInstanceTypeIfNeeded(selector, source.ElementType);
      var resultType = TypeFns.GetElementType(selector.ProjectionType);
      if (resultType == null) {
        throw new ArgumentException("The projection of a SelectMany must be an IEnumerable", "selector");
      }
      // the lambda is built for the delegate type SelectMany takes, so a List<T> property can be used as an IEnumerable<T>
      var delegateType = typeof(Func<,>).MakeGenericType(source.ElementType, typeof(IEnumerable<>).MakeGenericType(resultType));
      var lambda = GetProjectionLambda(source, selector, delegateType);
      return CreateQuery(source, "SelectMany", new[] { source.ElementType, resultType }, lambda);
    }

    /// <summary>
    /// Strongly typed form of <see cref="SelectMany(IQueryable, IProjectionSelector)"/>.
    /// </summary>
    public static IQueryable SelectMany<TSource>(this IQueryable<TSource> source, IProjectionSelector selector) {
      return SelectMany((IQueryable)source, selector);
    }

    /// <summary>
    /// Groups the elements of a <see cref="System.Linq.IQueryable" /> by the key an <see cref="IProjectionSelector" /> selects.
    /// </summary>
    public static IQueryable GroupBy(this IQueryable source, IProjectionSelector keySelector) {
      var keyLambda = GetProjectionLambda(source, keySelector, null);
      return CreateQuery(source, "GroupBy", new[] { source.ElementType, keyLambda.Body.Type }, keyLambda);
    }

    /// <summary>
    /// Strongly typed form of <see cref="GroupBy(IQueryable, IProjectionSelector)"/>.
    /// </summary>
    public static IQueryable GroupBy<TSource>(this IQueryable<TSource> source, IProjectionSelector keySelector) {
      return GroupBy((IQueryable)source, keySelector);
    }

    /// <summary>
    /// Groups the elements projected by <paramref name="elementSelector"/> by the key <paramref name="keySelector"/> selects.
    /// </summary>
    public static IQueryable GroupBy<TSource>(this IQueryable<TSource> source, IProjectionSelector keySelector, IProjectionSelector elementSelector) {
      var keyLambda = GetProjectionLambda(source, keySelector, null);
      var elementLambda = GetProjectionLambda(source, elementSelector, null);
      return CreateQuery(source, "GroupBy", new[] { source.ElementType, keyLambda.Body.Type, elementLambda.Body.Type }, keyLambda, elementLambda);
    }

    #endregion

    #region untyped standard operators

    /// <summary>
    /// Untyped form of <see cref="System.Linq.Queryable.Distinct{TSource}(IQueryable{TSource})"/>.
    /// </summary>
    public static IQueryable Distinct(this IQueryable source) {
      return CreateQuery(source, "Distinct", new[] { source.ElementType });
    }

    /// <summary>
    /// Untyped form of <see cref="System.Linq.Queryable.Skip{TSource}(IQueryable{TSource}, int)"/>.
    /// </summary>
    public static IQueryable Skip(this IQueryable source, int count) {
      return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Skip", new[] { source.ElementType },
        source.Expression, Expression.Constant(count)));
    }

    /// <summary>
    /// Untyped form of <see cref="System.Linq.Queryable.Take{TSource}(IQueryable{TSource}, int)"/>.
    /// </summary>
    public static IQueryable Take(this IQueryable source, int count) {
      return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Take", new[] { source.ElementType },
        source.Expression, Expression.Constant(count)));
    }

    /// <summary>
    /// Untyped form of <see cref="System.Linq.Queryable.FirstOrDefault{TSource}(IQueryable{TSource})"/>; runs the query.
    /// </summary>
    public static object FirstOrDefault(this IQueryable source) {
      return Execute(source, "FirstOrDefault");
    }

    /// <summary>
    /// Untyped form of <see cref="System.Linq.Queryable.Contains{TSource}(IQueryable{TSource}, TSource)"/>; runs the query.
    /// </summary>
    public static bool Contains(this IQueryable source, object item) {
      return (bool)source.Provider.Execute(Expression.Call(typeof(Queryable), "Contains", new[] { source.ElementType },
        source.Expression, Expression.Constant(item, source.ElementType)));
    }

    #endregion

    #region private

    private static IQueryable CreateQuery(IQueryable source, string methodName, IPredicateDescription predicateDescription) {
      var lambda = GetPredicateLambda(source, predicateDescription);
      return CreateQuery(source, methodName, new[] { source.ElementType }, lambda);
    }

    private static IQueryable CreateQuery(IQueryable source, string methodName, Type[] typeArgs, params LambdaExpression[] lambdas) {
      var args = new[] { source.Expression }.Concat(lambdas.Select(l => (Expression)Expression.Quote(l))).ToArray();
      return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), methodName, typeArgs, args));
    }

    private static object Execute(IQueryable source, string methodName) {
      return source.Provider.Execute(Expression.Call(typeof(Queryable), methodName, new[] { source.ElementType }, source.Expression));
    }

    private static object Execute(IQueryable source, string methodName, IPredicateDescription predicateDescription) {
      var lambda = GetPredicateLambda(source, predicateDescription);
      return source.Provider.Execute(Expression.Call(typeof(Queryable), methodName, new[] { source.ElementType },
        source.Expression, Expression.Quote(lambda)));
    }

    private static LambdaExpression GetPredicateLambda(IQueryable source, IPredicateDescription predicateDescription) {
      UpdateInstanceTypeIfNeeded(predicateDescription, source.ElementType);
      CheckElementTypeCompatibility(source.ElementType, predicateDescription.InstanceType);
      return predicateDescription.ToLambdaExpression();
    }

    private static LambdaExpression GetProjectionLambda(IQueryable source, IProjectionSelector selector, Type delegateType) {
      UpdateInstanceTypeIfNeeded(selector, source.ElementType);
      CheckElementTypeCompatibility(source.ElementType, selector.InstanceType);
      return selector.ToLambdaExpression(delegateType);
    }

    private static IQueryable ApplySortSelector(IQueryable source, ISortSelector sortSelector, bool isFirstSort) {
      var selectors = GetSortSelectors(sortSelector, source.ElementType);
      var expr = source.Expression;
      foreach (var selector in selectors) {
        CheckElementTypeCompatibility(source.ElementType, selector.InstanceType);
        var methodName = (isFirstSort ? "OrderBy" : "ThenBy") + (selector.SortDirection == ListSortDirection.Descending ? "Descending" : "");
        expr = Expression.Call(typeof(Queryable), methodName, new[] { source.ElementType, selector.ReturnType },
          expr, Expression.Quote(selector.ToLambdaExpression()));
        isFirstSort = false;
      }
      return source.Provider.CreateQuery(expr);
    }

    private static IEnumerable<SortSelector> GetSortSelectors(ISortSelector sortSelector, Type elementType) {
      if (sortSelector == null) throw new ArgumentNullException("sortSelector");
      var obsolete = sortSelector as PropertySortSelector;
      if (obsolete != null) {
        sortSelector = obsolete.ToNonObsoleteSortSelector();
      }
      UpdateInstanceTypeIfNeeded(sortSelector, elementType);
      var single = sortSelector as SortSelector;
      if (single != null) {
        return new[] { single };
      }
      return ((CompositeSortSelector)sortSelector).Selectors;
    }

    private static void UpdateInstanceTypeIfNeeded(object itemWithInstanceType, Type instanceType) {
      var sel = itemWithInstanceType as IHasLazyInstanceType;
      if (sel != null && sel.InstanceType == null) {
        sel.SetInstanceType(instanceType);
      }
    }

    /// <summary>
    /// Exact equality is required, so assignable types are still rejected.
    /// </summary>
    internal static void CheckElementTypeCompatibility(Type elementType, Type instanceType) {
      if (elementType != instanceType) {
        var msg = String.Format("The ElementType of this query '{0}' does not match the InstanceType of the specified selector '{1}'.",
            elementType, instanceType);
        throw new Exception(msg);
      }
    }

    #endregion
  }
}
