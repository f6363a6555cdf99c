/*
 * Adds LINQ extension methods that filter or sort a query from a predicate description or property
 * sort selector instead of a hand-written lambda. The untyped IQueryable overloads first require
 * the query's element type to equal the description's InstanceType. They then compile a bridge
 * delegate through ToStrongQueryable that casts the query to IQueryable of that type and calls the
 * matching typed overload. The typed sort overloads apply one key per step, each by compiling and
 * invoking an expression tree around a method picked for the key's property type and sort
 * direction.
 */
using System;
using FensaFen.Core;

using System.Linq;
using System.Text;
using System.Linq.Expressions;


namespace FensaFen.Linq
{
  /// <summary>
  /// Extensions enabling a <see cref="System.Linq.IQueryable" /> to be 
  /// modifed via a  <see cref="FensaFen.Core.IPredicateDescription" /> 
  /// or by an  <see cref="FensaFen.Core.IPropertySortSelector" />.
  /// </summary>  
  public static partial class QueryableExtensions {

    /// <summary>
    /// Extension method enabling a <see cref="System.Linq.IQueryable" />
    /// to be filtered by a  <see cref="FensaFen.Core.IPredicateDescription" />.
    /// </summary>  
    public static IQueryable Where(this IQueryable source, IPredicateDescription predicateDescription) {
      CheckElementTypeCompatibility(source.ElementType, predicateDescription.InstanceType);
      // The prototype lambda only identifies which Where overload to call; it is never run, and
      // GetMethodByExample is asked for that method for the query's real element type.
      Func<IQueryable, IQueryable> selector =
          ToStrongQueryable<IQueryable<String>, IQueryable<String>, IPredicateDescription, IQueryable>
          (q => q.Where(null as IPredicateDescription), source.ElementType, predicateDescription, null);
      return selector(source);
    }

    /// <summary>
    /// Extension method enabling a strongly typed <see cref="System.Linq.IQueryable&lt;TSource&gt;" />
    /// to be filtered by a  <see cref="FensaFen.Core.IPredicateDescription" />.
    /// </summary>  
    public static IQueryable<TSource> Where<TSource>(this IQueryable<TSource> source1, IPredicateDescription predicateDescription) {
      // The description becomes a predicate expression for TSource, so the provider receives an
      // ordinary Queryable.Where call.
      return System.Linq.Queryable.Where(source1, predicateDescription.ToPredicate<TSource>());
    }

    /// <summary>
    /// Extension method enabling a <see cref="System.Linq.IQueryable" /> to be ordered by an additional property name and a direction. 
    /// </summary>  
    public static IOrderedQueryable OrderBySelector(this IQueryable source, IPropertySortSelector propertySortSelector) {
      CheckElementTypeCompatibility(source.ElementType, propertySortSelector.InstanceType);
      Func<IQueryable, IOrderedQueryable> selector =
          ToStrongQueryable<IQueryable<String>, IOrderedQueryable<String>, IPropertySortSelector, IOrderedQueryable>
          (q => q.OrderBySelector(null as IPropertySortSelector), source.ElementType, propertySortSelector, null);
      return selector(source);

    }
    /// <summary>
    /// Extension method enabling a strongly typed <see cref="System.Linq.IQueryable&lt;TSource&gt;" />
    /// to be ordered by a  <see cref="FensaFen.Core.IPropertySortSelector" />.
    /// </summary>  
    public static IOrderedQueryable<TSource> OrderBySelector<TSource>(this IQueryable<TSource> source, IPropertySortSelector propertySortSelector) {
      // Only a concrete PropertySortSelector is accepted; any other IPropertySortSelector
      // implementation is reported with the same ArgumentNullException as null.
      var pss = propertySortSelector as PropertySortSelector;
      if (pss == null) throw new ArgumentNullException("propertySortSelector");

      var defn = OrderBySingleSelector(source, pss);
      // The first key comes from pss itself, so the first chained entry is skipped and each
      // remaining entry adds a ThenBy-style key in chain order.
      foreach (var selector in pss.GetChainedSelectors().Skip(1)) {
        defn = ThenBySingleSelector(defn, selector);
      }
      return defn;

    }

    /// <summary>
    /// Extension method enabling a strongly typed <see cref="System.Linq.IOrderedQueryable&lt;TSource&gt;" />
    /// to be ordered by an additional property name and a direction. 
    /// </summary>  
    public static IOrderedQueryable<TSource> ThenBySelector<TSource>(this IOrderedQueryable<TSource> source, IPropertySortSelector propertySortSelector) {
      var pss = propertySortSelector as PropertySortSelector;
      if (pss == null) throw new ArgumentNullException("propertySortSelector");

      // Unlike OrderBySelector, the first key is appended to the existing ordering instead of
      // starting a new one.
      var defn = ThenBySingleSelector(source, pss);
      foreach (var selector in pss.GetChainedSelectors().Skip(1)) {
        defn = ThenBySingleSelector(defn, selector);
      }
      return defn;

    }

    private static IOrderedQueryable<TSource> OrderBySingleSelector<TSource>(IQueryable<TSource> source, PropertySortSelector propertySortSelector) {
      var p = Expression.Parameter(typeof(IQueryable<TSource>));
      LambdaExpression pss = propertySortSelector.ToLambdaExpression();
      var mi = GetOrderByMethod(typeof(TSource), propertySortSelector.PropertyType, propertySortSelector.SortDirection);

      // Builds p => method(p, keyLambda) with the key lambda as the second argument, then compiles
      // it and runs it once on source, so every call pays for one compilation.
      var mce1 = Expression.Call(mi, p, pss);
      var lambda1 = Expression.Lambda(mce1, p);
      var newSelector = (Func<IQueryable<TSource>, IOrderedQueryable<TSource>>)lambda1.Compile();
      return newSelector(source);
    }
    private static IOrderedQueryable<TSource> ThenBySingleSelector<TSource>(IOrderedQueryable<TSource> source, PropertySortSelector propertySortSelector) {
      var p = Expression.Parameter(typeof(IOrderedQueryable<TSource>));
      LambdaExpression pss = propertySortSelector.ToLambdaExpression();
      var mi = GetThenByMethod(typeof(TSource), propertySortSelector.PropertyType, propertySortSelector.SortDirection);

      var mce1 = Expression.Call(mi, p, pss);
      var lambda1 = Expression.Lambda(mce1, p);
      var newSelector = (Func<IOrderedQueryable<TSource>, IOrderedQueryable<TSource>>)lambda1.Compile();
      return newSelector(source);
    }


    internal static void CheckElementTypeCompatibility(Type elementType, Type instanceType) {
      // Types must be identical: a query of Customer checked against a selector whose InstanceType
      // is a base class or interface of Customer still throws.
      if (elementType != instanceType) {
        var msg = String.Format("The ElementType of this query '{0}' does not match the InstanceType of the specified selector '{1}'.",
            elementType, instanceType);
        throw new Exception(msg);
      }
    }

    /// <summary>
    /// Returns a delegate that casts any IQueryable to IQueryable of instanceType, throwing
    /// InvalidCastException if it is not one, calls the chosen method with parameter fixed as a
    /// constant, and converts the result to TResult.
    /// </summary>
    internal static Func<IQueryable, TResult> ToStrongQueryable<TIn, TOut, TArg, TResult>(Expression<Func<TIn, TOut>> prototypeLambda, Type instanceType, TArg parameter, TResult resultPrototype) {
      var strongIQueryableType = typeof(IQueryable<>).MakeGenericType(instanceType);
      var p = Expression.Parameter(typeof(IQueryable));
      var castToStrongIQueryable = Expression.Convert(p, strongIQueryableType);

      var mi = prototypeLambda.GetMethodByExample(instanceType);
      var methodCall = Expression.Call(mi, castToStrongIQueryable, Expression.Constant(parameter));
      var returnToGeneralIQueryable = Expression.Convert(methodCall, typeof(TResult));
      var lambda = Expression.Lambda(returnToGeneralIQueryable, p);
      var newSelector = (Func<IQueryable, TResult>)lambda.Compile();
      return newSelector;
    }

  }
}
