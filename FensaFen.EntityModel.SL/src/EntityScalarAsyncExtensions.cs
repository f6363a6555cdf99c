using System;
using System.Linq;
using System.Linq.Expressions;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Asynchronous Scalar methods for Linq queries originating on an IEntityQuery implementation.   Should be 
  /// called by typed queries.  Note that Linq queries against the entity data stores cannot be
  /// executed synchronously.  Also note that these APIs differ from normal Ling operations
  /// in that they actually return results immediately versus returning a deferred results.  
  /// </summary>
  /// <example>
  /// <code language="CS">
  /// em.CustomerQuery.Count((r) => {
  ///   int count = r.Results;
  /// });
  /// </code>
  /// </example>
  public static class EntityScalarAsyncExtensions {

    // scalar T
    /// <summary>
    /// Calls the Linq First operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> First<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      // Source and result types match here, so BuildQuery gets typeof(TResult) as the single
      // generic argument for Queryable.First.
      return ImmediateQueryAsync<TResult, TResult>(source, "First", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq First operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>

    public static EntityScalarQueryOperation<TResult> First<TResult>(this IEntityScalarQuery<TResult> source, Expression<Func<TResult, bool>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync(source, "First", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq FirstOrDefault operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> FirstOrDefault<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync<TResult, TResult>(source, "FirstOrDefault", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq FirstOrDefault operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> FirstOrDefault<TResult>(this IEntityScalarQuery<TResult> source, Expression<Func<TResult, bool>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync(source, "FirstOrDefault", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq FirstOrDefault operator against the results of an IEntityScalarQuery, returning
    /// a NullEntity if no results were found.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> FirstOrNullEntity<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      ((EntityScalarQuery<TResult>)source).ReturnNullEntity = true;
      // Asks for FirstOrDefault and flags the query so an empty result comes back as the
      // NullEntity rather than default. The flag is set on the source query itself and is not
      // reset afterwards. The cast throws unless source is an EntityScalarQuery<TResult>.
      return ImmediateQueryAsync<TResult, TResult>(source, "FirstOrDefault", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq FirstOrDefault operator against the results of an IEntityScalarQuery, returning
    /// a NullEntity if no results were found.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> FirstOrNullEntity<TResult>(this IEntityScalarQuery<TResult> source, Expression<Func<TResult, bool>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      ((EntityScalarQuery<TResult>)source).ReturnNullEntity = true;
      // Same NullEntity flag as the overload without a predicate; a predicate is still required
      // and a null one throws ArgumentNullException.
      return ImmediateQueryAsync(source, "FirstOrDefault", predicate, userCallback, userState);
    }


    /// <summary>
    /// Calls the Linq Single operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Single<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync<TResult, TResult>(source, "Single", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Single operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Single<TResult>(this IEntityScalarQuery<TResult> source, Expression<Func<TResult, bool>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync(source, "Single", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq SingleOrDefault operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> SingleOrDefault<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync<TResult, TResult>(source, "SingleOrDefault", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq SingleOrDefault operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> SingleOrDefault<TResult>(this IEntityScalarQuery<TResult> source, Expression<Func<TResult, bool>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync(source, "SingleOrDefault", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq SingleOrDefault operator against the results of an IEntityScalarQuery, returning
    /// a NullEntity if no results were found.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> SingleOrNullEntity<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      ((EntityScalarQuery<TResult>)source).ReturnNullEntity = true;
      // SingleOrNullEntity sets the flag on the source query and then runs SingleOrDefault.
      return ImmediateQueryAsync<TResult, TResult>(source, "SingleOrDefault", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq SingleOrDefault operator against the results of an IEntityScalarQuery, returning
    /// a NullEntity if no results were found.
    /// </summary>
    /// <typeparam name="TResult">Type of results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> SingleOrNullEntity<TResult>(this IEntityScalarQuery<TResult> source, Expression<Func<TResult, bool>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      ((EntityScalarQuery<TResult>)source).ReturnNullEntity = true;
      return ImmediateQueryAsync(source, "SingleOrDefault", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Count operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Resultant type of query.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<int> Count<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<int>> userCallback = null, object userState = null) {
      // The source element type is the generic argument and int is the result type, so this
      // resolves to Queryable.Count<TSource>.
      return ImmediateQueryAsync<TSource, int>(source, "Count", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Count operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Resultant type of query.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>

    public static EntityScalarQueryOperation<int> Count<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<int>> userCallback = null, object userState = null) {
      // Type inference gives TResult = int from the callback; the predicate goes in as the second
      // argument of Queryable.Count.
      return ImmediateQueryAsync(source, "Count", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq LongCount operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Resultant type of query.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<Int64> LongCount<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<Int64>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync<TSource, Int64>(source, "LongCount", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq LongCount operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Resultant type of query.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<Int64> LongCount<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<Int64>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync(source, "LongCount", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Min operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of query results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Min<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      // Min and Max without a selector use the single-type path, with TResult as both source and
      // result.
      return ImmediateQueryAsync<TResult, TResult>(source, "Min", userCallback, userState);
    }
    /// <summary>
    /// Calls the Linq Min operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Type of source query results.</typeparam>
    /// <typeparam name="TResult">Type of query results to be returned.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Min<TSource, TResult>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, TResult>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      // A selector changes the result type, so both TSource and TResult must be passed as generic
      // arguments, e.g. Min<Order, decimal>(o => o.Total).
      return ImmediateQueryAsync2Types(source, "Min", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Max operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Type of query results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Max<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync<TResult, TResult>(source, "Max", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Max operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Type of source query results.</typeparam>
    /// <typeparam name="TResult">Type of query results to be returned.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Max<TSource, TResult>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, TResult>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync2Types(source, "Max", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Sum operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Resultant type of query.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Sum<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      // Sum and Average pass no generic arguments, because Queryable's Sum and Average overloads
      // are non-generic and picked by element type; a TResult with no matching overload fails at
      // call building.
      return ImmediateQueryAsync<TResult>(source, "Sum", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Sum operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Resultant type of query.</typeparam>
    /// <typeparam name="TResult">Type of source query results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Sum<TSource, TResult>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, TResult>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      // Unlike Min and Max, only TSource is passed here. This matches Queryable's Sum selector
      // overloads, which are generic in the source type alone.
      return ImmediateQueryAsync(source, "Sum", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Average operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TResult">Resultant type of query.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Average<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync<TResult>(source, "Average", userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Average operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Resultant type of query.</typeparam>
    /// <typeparam name="TResult">Type of source query results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<TResult> Average<TSource, TResult>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, TResult>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, object userState = null) {
      // Average with a selector passes only TSource as a generic argument, the same as Sum.
      return ImmediateQueryAsync<TSource, TResult>(source, "Average", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq Any operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Type of source query results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<bool> Any<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<bool>> userCallback = null, object userState = null) {
      // Inference gives TSource for the source and bool for the result.
      return ImmediateQueryAsync(source, "Any", userCallback, userState);
    }
    /// <summary>
    /// Calls the Linq Any operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Type of source query results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    public static EntityScalarQueryOperation<bool> Any<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<bool>> userCallback = null, object userState = null) {
      return ImmediateQueryAsync(source, "Any", predicate, userCallback, userState);
    }

    /// <summary>
    /// Calls the Linq All operator against the results of an IEntityScalarQuery.
    /// </summary>
    /// <typeparam name="TSource">Type of source query results.</typeparam>
    /// <param name="source">IEntityScalarQuery to be executed.</param>
    /// <param name="userCallback">Action to perform once the query has completed, returns an EntityScalarQueryOperation&lt;TResult&gt;.</param>
    /// <param name="userState">Optional caller supplied state to be identified in the EntityScalarQueryOperation&lt;TResult&gt; given to userCallback delegate.</param>
    /// <param name="predicate">LINQ predicate expression to be applied to results prior to executing this scalar operator.</param>
    public static EntityScalarQueryOperation<bool> All<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<bool>> userCallback = null, object userState = null) {
      // All has no overload without a predicate, because Queryable.All always needs one.
      return ImmediateQueryAsync(source, "All", predicate, userCallback, userState);
    }



    //------------ private methods -------------
    private static EntityScalarQueryOperation<TResult> ImmediateQueryAsync<TSource, TResult>(IEntityScalarQuery<TSource> source, string methodName, Action<EntityScalarQueryOperation<TResult>> userCallback, object userState) {
      // The cast to EntityQuery assumes every source is the concrete type; the operator is
      // appended to that query's existing expression tree.
      IEntityScalarQuery<TResult> query = BuildQuery<TResult>(methodName, typeof(TSource), typeof(TResult), (EntityQuery)source);
      return GetEntityManager(source).ExecuteQueryForObjectAsync(query, userCallback, userState);
    }

    private static EntityScalarQueryOperation<TResult> ImmediateQueryAsync<TResult>(IEntityScalarQuery<TResult> source, string methodName, Action<EntityScalarQueryOperation<TResult>> userCallback, object userState) {
      // A null source type means no generic arguments are passed, for the non-generic Sum and
      // Average overloads.
      IEntityScalarQuery<TResult> query = BuildQuery<TResult>(methodName, null, typeof(TResult), (EntityQuery)source);
      return GetEntityManager(source).ExecuteQueryForObjectAsync(query, userCallback, userState);
    }

    private static EntityScalarQueryOperation<TResult> ImmediateQueryAsync<TSource, TResult>(IEntityScalarQuery<TSource> source, string methodName, LambdaExpression lambda, Action<EntityScalarQueryOperation<TResult>> userCallback, object userState) {
      // Every overload that takes a predicate or selector lands here and rejects null up front,
      // before any expression is built.
      if (lambda == null) {
        throw new ArgumentNullException("lambda", "LambdaExpression parameter cannot be null");
      }
      IEntityScalarQuery<TResult> query = BuildQuery<TResult>(methodName, typeof(TSource), typeof(TResult), (EntityQuery)source, lambda);
      return GetEntityManager(source).ExecuteQueryForObjectAsync(query, userCallback, userState);
    }

    private static EntityScalarQueryOperation<TResult> ImmediateQueryAsync2Types<TSource, TResult>(IEntityScalarQuery<TSource> source, string methodName, LambdaExpression lambda, Action<EntityScalarQueryOperation<TResult>> userCallback, object userState) {
      if (lambda == null) {
        throw new ArgumentNullException("lambda", "LambdaExpression parameter cannot be null");
      }
      IEntityScalarQuery<TResult> query = BuildQuery<TResult>(methodName, typeof(TSource), typeof(TResult), (EntityQuery)source, lambda, true);
      return GetEntityManager(source).ExecuteQueryForObjectAsync<TResult>(query, userCallback, userState);
    }

    private static IEntityScalarQuery<TResult> BuildQuery<TResult>(string methodName, Type sourceType, Type resultType, EntityQuery baseQuery, LambdaExpression lambda = null, bool twoTyped = false) {

      MethodCallExpression resultExp = null;
      Type[] typeArgs = null;
      // The single-type form passes only the source type. The two-typed form passes the source
      // type and then the result type, in that order, to match the Min and Max selector
      // signatures.
      if (!twoTyped) {
        typeArgs = sourceType == null ? null : new Type[] { sourceType };
      } else {
        typeArgs = new Type[] { sourceType, resultType };
      }
      if (lambda == null) {
        // Expression.Call picks the Queryable method by name, generic arguments and argument
        // types; if no overload matches, it throws InvalidOperationException.
        resultExp = Expression.Call(typeof(Queryable), methodName, typeArgs, baseQuery.Expression);
      } else {
        resultExp = Expression.Call(typeof(Queryable), methodName, typeArgs, baseQuery.Expression, lambda);
      }
      var t = typeof(EntityScalarQuery<>);
      var tArgs = new Type[] { resultType };
      // Builds an EntityScalarQuery<resultType> by reflection. It wraps the new call expression
      // and keeps the base query so its EntityManager and settings carry over.
      var query = (IEntityScalarQuery<TResult>)FensaFen.Core.TypeFns.ConstructGenericInstance(t, tArgs, resultExp, baseQuery);
      return query;
    }

    private static EntityManager GetEntityManager(IEntityQuery query) {
      // A query not bound to an EntityManager runs on the default manager.
      EntityManager entityManager = query.EntityManager;
      if (entityManager == null) {
        return EntityManager.DefaultManager;
      } else {
        return entityManager;
      }

    }



  }
}
