using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using FensaFen.Core;

using IBE = FensaFen.EntityModel;
using DP = FensaFen.Linq;
using System.ComponentModel;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  #region EntityQueryExtensions class

  /// <summary>
  /// Extends <see cref="EntityQuery" /> and <see cref="EntityQuery{T}" />.
  /// </summary>
  public static class EntityQueryExtensions {

    /// <summary>
    /// Returns a collection of Entity types referenced by this query,
    /// ignoring any similar types referenced within included properties.
    /// </summary>
    /// <param name="query">
    /// The <see cref="IEntityQuery" /> to parse the referenced types from.
    /// </param>
    /// <returns>
    /// List of Entity types referenced in query results.
    /// </returns>
    public static IEnumerable<Type> GetReferencedEntityTypes(this IEntityQuery query) {
      // The type visitor walks the query's expression tree, so only IQueryable queries can be
      // inspected.
      var queryable = query as IQueryable;
      if (queryable == null) {
        throw new NotSupportedException("GetReferencedEntityTypes is only supported for IEntityQueries that support the IQueryable interface");
      }
      return EntityQueryTypeVisitor.GetReferencedEntityTypes(queryable);
    }

    /// <summary>
    /// Returns a new query with the given filters applied.
    /// </summary> 
    public static TQuery Filter<TQuery>(this TQuery query, EntityQueryFilterCollection filters) where TQuery : IEntityQuery
    {
      // Only the concrete EntityQuery class is supported; other IEntityQuery implementations
      // throw. The double cast through object is needed because C# cannot convert EntityQuery
      // directly to an unconstrained TQuery. It throws if the visitor returns a type other than
      // TQuery.
      var q = ToEntityQuery(query);
      var visitor = new EntityQueryFilterVisitor(filters);
      var result = visitor.FilterQuery(q);
      return (TQuery) (object) result;
    }

    /// <summary>
    /// Returns a new query with the given filter applied.
    /// </summary> 
    public static TQuery Filter<TQuery,T>(this TQuery query, Func<IQueryable<T>, IQueryable<T>> filter) where TQuery : IEntityQuery where T : class {
      var q = ToEntityQuery(query);
      var visitor = new EntityQueryFilterVisitor();
      visitor.AddFilter(filter);
      var result = visitor.FilterQuery(q);
      return (TQuery)(object)result; 
    }

    private static EntityQuery ToEntityQuery<TQuery>(TQuery query) where TQuery : IEntityQuery
    {
      var q = query as EntityQuery;
      if (q == null) {
        throw new Exception("This method only operates on instances of the EntityQuery class.");
      }
      return q;
    }

    /// <summary>
    /// Returns a new query that will include the specified collection or entity properties.
    /// </summary>
    /// <param name="query">
    /// The query that this property path will be added to.
    /// </param>
    /// <param name="propertyPath">
    /// A <see cref="String"/> representation of a property path, where each property in the property
    /// path is delimited by a "." For example, <c>Order.Customer.Company</c>.
    /// </param> 
    public static TQuery Include<TQuery>(this TQuery query, String propertyPath) where TQuery : IEntityQuery {
      var q = ToEntityQuery(query);
      // AddIncludePaths returns a new query; the cast assumes the result has the same runtime type
      // as the input.
      return (TQuery) (object) q.AddIncludePaths(propertyPath);
    }

    /// <summary>
    /// Returns a new query that will include the specified collection or entity properties.
    /// </summary>
    /// <param name="query">
    /// The query that this property path will be added to.
    /// </param>
    /// <param name="expr">
    /// Expression that defines the collection or entity property to include.
    /// </param> 
    public static IEntityQuery<T> Include<T>(this IEntityQuery<T> query, Expression<Func<T,Object>> expr) {
      var q = ToEntityQuery(query);
      // The lambda is reduced to a dotted path, so x => x.Order.Customer becomes "Order.Customer",
      // the same form as the string overload.
      var propertyPath = PropertyPath.For(expr);
      return (EntityQuery<T>)(object)q.AddIncludePaths(propertyPath);
    }

    /// <summary>
    /// Executes an untyped query against the query's EntityManager or the DefaultManager  if no EntityManager is set. For EntityQuery implementations that support IQueryable<T>, the values returned will
    /// also be linked to IQueryable expression that will be evaluated. 
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Thrown if the untyped query execution does not return Entities or projections of Entities.
    /// </exception> 
    /// <returns>An IEnumerable of objects</returns>
    public static IEnumerable Execute(this IEntityQuery query) {
      var em = GetEntityManager(query);
      return em.ExecuteQuery(query);
    }

    /// <summary>
    /// Asynchronously executes a query against the query's EntityManager or the DefaultManager if there is no EntityManager set. The type T of the query 
    /// determines both the type of the entities returned as well as the values that are linked to the returned <see cref="IQueryable{T}" />.
    /// </summary>
    public static EntityQueryOperation<T> ExecuteAsync<T>(this IEntityQuery<T> query) {
      var em = GetEntityManager(query);
      // Passing null for the callback and state means the returned operation is the only way to
      // watch for completion.
      return em.ExecuteQueryAsync(query, null, null);
    }

    /// <summary>
    /// Asynchronously executes an <see cref="EntityQuery"/> returning a newly created <see cref="EntityQueryOperation"/>, which can be used to 
    /// track the execution of this query. Any exceptions that would be
    /// thrown by an asynchronous call are rethrown when the results of the query are accessed.
    /// </summary>
    public static EntityQueryOperation<T> ExecuteAsync<T>(this IEntityQuery<T> query, Action<EntityQueryOperation<T>> userCallback, object userState = null) {
      var em = GetEntityManager(query);
      return em.ExecuteQueryAsync(query, userCallback, userState);
    }

    /// <summary>
    /// Asynchronously executes an untyped query against the query's EntityManager or the DefaultManager  if no EntityManager is set. 
    /// </summary>
    public static EntityQueryOperation ExecuteAsync(this IEntityQuery query) {
      var em = GetEntityManager(query);
      return em.ExecuteQueryAsync(query, null, null);
    }

    /// <summary>
    /// Asynchronously executes an untyped query against the query's EntityManager or the DefaultManager  if no EntityManager is set.
    /// </summary>
    public static EntityQueryOperation ExecuteAsync(this IEntityQuery query, Action<EntityQueryOperation> userCallback, object userState = null) {
      var em = GetEntityManager(query);
      return em.ExecuteQueryAsync(query, userCallback, userState);
    }



    /// <summary>
    /// Synchronously executes a query against the query's EntityManager or the DefaultManager if there is no EntityManager set. The type T of the query 
    /// determines both the type of the entities returned as well as the values that are linked to the returned <see cref="IQueryable{T}" />.
    /// </summary>
    public static IEnumerable<T> Execute<T>(this IEntityQuery<T> query) {
      var em = GetEntityManager(query);
      return em.ExecuteQuery(query);
    }

        /// <summary>
        /// Creates a clone of the query attached to a different EntityManager.
        /// </summary>
        public static TQuery With<TQuery>(this TQuery query, EntityManager em) where TQuery : IEntityQuery {
            // Returns the same instance when nothing changes, so callers must not assume With
            // always gives a fresh copy that is safe to modify. Equality here is by reference.
            if (query.EntityManager == em) return query;
            // The clone keeps the original query unchanged when its manager is switched.
            var q2 = (TQuery) query.Clone();
            q2.EntityManager = em;
            return q2;
        }

    /// <summary>
    /// Creates a clone of the query with a different <see cref="QueryStrategy"/>.
    /// </summary>
    public static TQuery With<TQuery>(this TQuery query, QueryStrategy qs) where TQuery : IEntityQuery {
      if (query.QueryStrategy == qs) return query;
      var q2 = (TQuery) query.Clone();
      q2.QueryStrategy = qs;
      return q2;
    }

    /// <summary>
    /// Creates a clone of the query attached to a different EntityManager and with a different <see cref="QueryStrategy"/>.
    /// </summary>
    public static TQuery With<TQuery>(this TQuery query, EntityManager em, QueryStrategy qs) where TQuery : IEntityQuery {
      // A clone is made if either the manager or the strategy differs; both are then set on the
      // clone.
      if (query.EntityManager == em && query.QueryStrategy == qs) return query;
      var q2 = (TQuery) query.Clone();
      q2.EntityManager = em;
      q2.QueryStrategy = qs;
      return q2;
    }

    /// <summary>
    ///  Returns the first element of a sequence, or a null entity if the sequence contains no elements.
    /// </summary>
    public static Object FirstOrNullEntity(this IEntityQuery query) {
      var em = GetEntityManager(query);
      return em.FirstOrNullEntity(query);
    }

    /// <summary>
    /// Returns the first element of the sequence that satisfies the condition in the predicate or a null entity if such an element is 
    /// not found. 
    /// </summary>
    public static TEntity FirstOrNullEntity<TEntity>(this IQueryable<TEntity> source) where TEntity : class {
      // Only entity queries have an EntityManager that can supply a null entity. A plain
      // IQueryable is rejected rather than falling back to FirstOrDefault.
      var query = source as IEntityQuery<TEntity>;
      if (query == null) throw new Exception("Only supports IEntityQueries");
      // The explicit type argument and the IEntityQuery<TEntity> receiver bind this call to the
      // IEntityQuery overload, not this IQueryable one.
      return query.FirstOrNullEntity<TEntity>();
    }
     
    /// <summary>
    /// Returns the first element of the sequence that satisfies the condition in the predicate or a null entity if such an element is 
    /// not found. 
    /// </summary>
    public static TEntity FirstOrNullEntity<TEntity>(this IQueryable<TEntity> source1, Expression<Func<TEntity, bool>> predicate) where TEntity : class {
      var query = source1 as IEntityQuery<TEntity>;
      if (query == null) throw new Exception("Only supports IEntityQueries");
      return query.FirstOrNullEntity<TEntity>(predicate);
    }

    /// <summary>
    /// Returns the first element of a sequence, or a null entity if the sequence contains no elements.
    /// </summary>
    public static TEntity FirstOrNullEntity<TEntity>(this IEntityQuery<TEntity> source1) where TEntity : class {
      var entity = Queryable.FirstOrDefault<TEntity>(source1);
      // A detached entity counts the same as no match, so callers get the manager's null entity
      // instead of an object cut off from any EntityManager. A null EntityManager on the query
      // falls back to DefaultManager.
      if ((entity == null) || (EntityStateFns.IsDetached(EntityWrapper.Wrap(entity).EntityState))) {
        return GetEntityManager(source1).GetNullEntity<TEntity>();
      }
      return entity;
    }

    /// <summary>
    /// Returns the first element of the sequence that satisfies the condition in the predicate or a null entity if such an element is 
    /// not found. 
    /// </summary>
    public static TEntity FirstOrNullEntity<TEntity>(this IEntityQuery<TEntity> source1, Expression<Func<TEntity, bool>> predicate) where TEntity : class {
      var entity = Queryable.FirstOrDefault<TEntity>(source1, predicate);
      // Same rule as the overload without a predicate: a null or detached result is replaced by
      // the manager's null entity.
      if ((entity == null) || (EntityStateFns.IsDetached(EntityWrapper.Wrap(entity).EntityState))) {
        return GetEntityManager(source1).GetNullEntity<TEntity>();
      }
      return entity;
    }


    /// <summary>
    /// Returns the elements of the specified sequence or the type parameter's default value in a singleton collection if the sequence is empty. 
    /// </summary>
    public static IEntityQuery<TSource> DefaultIfEmpty<TSource>(this IEntityQuery<TSource> source) {
      // Each operator forwards to Queryable and casts the result back. This depends on the entity
      // query provider returning queries that implement IEntityQuery<T>; otherwise the cast throws
      // InvalidCastException.
      return (IEntityQuery<TSource>) Queryable.DefaultIfEmpty(source);
    }

    /// <summary>
    /// Returns the elements of the specified sequence or the specified value in a singleton collection if the sequence is empty.
    /// </summary>
    public static IEntityQuery<TSource> DefaultIfEmpty<TSource>(this IEntityQuery<TSource> source, TSource defaultValue) {
      return (IEntityQuery<TSource>) Queryable.DefaultIfEmpty(source, defaultValue);
    }

    /// <summary>
    /// Returns distinct elements from a sequence.
    /// </summary>
    public static IEntityQuery<TSource> Distinct<TSource>(this IEntityQuery<TSource> source) {
      return (IEntityQuery<TSource>) Queryable.Distinct(source);
    }

    /// <summary>
    /// Produces the set difference of two sequences.
    /// </summary>
    public static IEntityQuery<TSource> Except<TSource>(this IEntityQuery<TSource> source1, IEnumerable<TSource> source2) {
      // Except and Union need the second sequence to be an entity query too. The two-argument
      // Queryable overload with an in-memory IEnumerable is not passed through.
      var query = source2 as IEntityQuery<TSource>;
      if (query == null) {
        throw new InvalidOperationException("'a.Except(b)' where a is IEntityQueryable<TSource> requires that 'b' also implement IEntityQueryable<TSource>");
      }
      return (IEntityQuery<TSource>) Queryable.Except(source1, query);
    }

    /// <summary>
    /// Correlates the elements of two sequences based on matching keys.
    /// </summary>
    public static IEntityQuery<TResult> Join<TOuter, TInner, TKey, TResult>(this IEntityQuery<TOuter> outer, IEnumerable<TInner> inner, Expression<Func<TOuter, TKey>> outerKeySelector, Expression<Func<TInner, TKey>> innerKeySelector, Expression<Func<TOuter, TInner, TResult>> resultSelector) {
      return (IEntityQuery<TResult>) Queryable.Join(outer, inner, outerKeySelector, innerKeySelector, resultSelector);
    }

    /// <summary>
    /// Correlates the elements of two sequences based on matching keys. A specified IEqualityComparer<T> is used to compare keys.
    /// </summary>
    public static IEntityQuery<TResult> Join<TOuter, TInner, TKey, TResult>(this IEntityQuery<TOuter> outer, IEnumerable<TInner> inner, Expression<Func<TOuter, TKey>> outerKeySelector, Expression<Func<TInner, TKey>> innerKeySelector, Expression<Func<TOuter, TInner, TResult>> resultSelector, IEqualityComparer<TKey> comparer) {
      return (IEntityQuery<TResult>) Queryable.Join(outer, inner, outerKeySelector, innerKeySelector, resultSelector, comparer);
    }

    /// <summary>
    /// Sorts the elements of a sequence in ascending order according to a key.
    /// </summary>
    public static IEntityQuery<TSource> OrderBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      return (IEntityQuery<TSource>) Queryable.OrderBy(source, keySelector);
    }

    /// <summary>
    /// Sorts the elements of a sequence in ascending order by using a specified comparer.
    /// </summary>
    public static IEntityQuery<TSource> OrderBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer) {
      return (IEntityQuery<TSource>) Queryable.OrderBy(source, keySelector, comparer);
    }

    /// <summary>
    /// Sorts the elements of a sequence in descending order according to a key.
    /// </summary>
    public static IEntityQuery<TSource> OrderByDescending<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      return (IEntityQuery<TSource>) Queryable.OrderByDescending(source, keySelector);
    }

    /// <summary>
    /// Sorts the elements of a sequence in descending order by using a specified comparer.
    /// </summary>
    public static IEntityQuery<TSource> OrderByDescending<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer) {
      return (IEntityQuery<TSource>) Queryable.OrderByDescending(source, keySelector, comparer);
    }

    /// <summary>
    /// Dynamically sorts the untyped results of the query based on the <see cref="IPropertySortSelector.PropertyPath"/> 
    /// and the <see cref="ListSortDirection"/> of the specified selector.  
    /// </summary>
    public static IEntityQuery OrderBySelector(this IEntityQuery source, IPropertySortSelector selector) {
      var sourceQuery = ToEntityQuery(source);
      CheckElementTypeCompatibility(source.ElementType, selector.InstanceType);
      // The call to ToEntityQuery above only checks that source is an EntityQuery; its result is
      // not used. The element type check must run first, since the compiled delegate casts source
      // to IEntityQuery<selector.InstanceType>.
      var ss = ToStrongEntityQuery<IEntityQuery<String>, IEntityQuery<string>, IPropertySortSelector, IEntityQuery>(q => q.OrderBySelector(null), source.ElementType, selector, null);
      // Invoking the delegate dispatches to the typed OrderBySelector<T> for the selector's
      // InstanceType.
      return ss(source);
    }

    /// <summary>
    /// Dynamically sorts the results of the query based on the <see cref="IPropertySortSelector.PropertyPath"/> 
    /// and the <see cref="ListSortDirection"/> of the specified selector. The type parameter is checked to insure that
    /// it matches with the <see cref="IPropertySortSelector.InstanceType"/>( of the selector, but otherwise is not used to perform
    /// the filter. Use before-, first-, and thenBySelector if additional queries are required. 
    /// </summary>
    public static IEntityQuery<TSource> OrderBySelector<TSource>(this IEntityQuery<TSource> source, IPropertySortSelector selector) {
      // The cast to IQueryable<TSource> stops this call from resolving back to this overload,
      // which would recurse forever.
      return (IEntityQuery<TSource>) ((IQueryable<TSource>) source).OrderBySelector(selector);
    }


    /// <summary>
    /// Further sorts the results of the query based on the <see cref="IPropertySortSelector.PropertyPath"/> 
    /// and the <see cref="ListSortDirection"/> of the specified selector. 
    /// The type parameter is checked to insure that
    /// it matches with the <see cref="IPropertySortSelector.InstanceType"/>( of the selector, but otherwise is not used to perform
    /// the filter.To perform and additional sort on these results. 
    /// </summary>
    public static IEntityQuery<TSource> ThenBySelector<TSource>(this IEntityQuery<TSource> source, PropertySortSelector selector) {
      // Throws InvalidCastException if the source query does not implement
      // IOrderedQueryable<TSource>, so a sort must already be applied.
      return (IEntityQuery<TSource>) ((IOrderedQueryable<TSource>) source).ThenBySelector(selector);
    }

    /// <summary>
    /// Groups the elements of a sequence according to a specified key selector function.
    /// </summary>
    public static IEntityQuery<IGrouping<TKey, TSource>> GroupBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      return (IEntityQuery<IGrouping<TKey, TSource>>) Queryable.GroupBy(source, keySelector);
    }


    /// <summary>
    /// Groups the elements of a sequence according to a key selector function. The keys are compared by using a comparer and each group's elements are projected by using a specified function.
    /// </summary>
    public static IEntityQuery<IGrouping<TKey, TElement>> GroupBy<TSource, TKey, TElement>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, Expression<Func<TSource, TElement>> elementSelector) {
      return (IEntityQuery<IGrouping<TKey, TElement>>) Queryable.GroupBy(source, keySelector, elementSelector);
    }


    /// <summary>
    /// Groups the elements of a sequence according to a specified key selector function and creates a result value from each group.
    /// </summary>
    public static IEntityQuery<TResult> GroupBy<TSource, TKey, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, Expression<Func<TKey, IEnumerable<TSource>, TResult>> resultSelector) {
      return (IEntityQuery<TResult>) Queryable.GroupBy(source, keySelector, resultSelector);
    }

   
    /// <summary>
    /// Groups the elements of a sequence according to a specified key selector function and creates a result value from each group and its key.
    /// </summary>
    public static IEntityQuery<TResult> GroupBy<TSource, TKey, TElement, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, Expression<Func<TSource, TElement>> elementSelector, Expression<Func<TKey, IEnumerable<TElement>, TResult>> resultSelector) {
      return (IEntityQuery<TResult>) Queryable.GroupBy(source, keySelector, elementSelector, resultSelector);
    }




    /// <summary>
    /// Projects each element of a sequence into a new form by incorporating the element's index.
    /// </summary>
    public static IEntityQuery<TResult> Select<TSource, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, int, TResult>> selector) {
      return (IEntityQuery<TResult>) Queryable.Select(source, selector);
    }

    /// <summary>
    /// Projects each element of a sequence into a new form.
    /// </summary>
    public static IEntityQuery<TResult> Select<TSource, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, TResult>> selector) {
      return (IEntityQuery<TResult>) Queryable.Select(source, selector);
    }


    /// <summary>
    /// Projects each element of a sequence to an IEnumerable<T> and flattens the resulting sequences into one sequence. 
    /// </summary>
    public static IEntityQuery<TResult> SelectMany<TSource, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, IEnumerable<TResult>>> selector) {
      return (IEntityQuery<TResult>) Queryable.SelectMany(source, selector);
    }


    /// <summary>
    /// Projects each element of a sequence to an IEnumerable<T>, and flattens the resulting sequences into one sequence. The index of each source element is used in the projected form of that element.
    /// </summary>
    public static IEntityQuery<TResult> SelectMany<TSource, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, int, IEnumerable<TResult>>> selector) {
      return (IEntityQuery<TResult>) Queryable.SelectMany(source, selector);
    }


    /// <summary>
    /// Bypasses a specified number of elements in a sequence and then returns the remaining elements.
    /// </summary>
    public static IEntityQuery<TSource> Skip<TSource>(this IEntityQuery<TSource> source, int count) {
      return (IEntityQuery<TSource>) Queryable.Skip(source, count);
    }

    /// <summary>
    /// Bypasses elements in a sequence as long as a specified condition is true and then returns the remaining elements.
    /// </summary>
    public static IEntityQuery<TSource> SkipWhile<TSource>(this IEntityQuery<TSource> source, Expression<Func<TSource, bool>> predicate) {
      return (IEntityQuery<TSource>) Queryable.SkipWhile(source, predicate);
    }

    /// <summary>
    /// Bypasses elements in a sequence as long as a specified condition is true and then returns the remaining elements.The element's index is used in the logic of the predicate function.
    /// </summary>
    public static IEntityQuery<TSource> SkipWhile<TSource>(this IEntityQuery<TSource> source, Expression<Func<TSource, int, bool>> predicate) {
      return (IEntityQuery<TSource>) Queryable.SkipWhile(source, predicate);
    }


    /// <summary>
    /// Returns a specified number of contiguous elements from the start of a sequence.
    /// </summary>
    public static IEntityQuery<TSource> Take<TSource>(this IEntityQuery<TSource> source, int count) {
      return (IEntityQuery<TSource>) Queryable.Take(source, count);
    }

    /// <summary>
    /// Returns elements from a sequence as long as a specified condition is true.
    /// </summary>
    public static IEntityQuery<TSource> TakeWhile<TSource>(this IEntityQuery<TSource> source, Expression<Func<TSource, bool>> predicate) {
      return (IEntityQuery<TSource>) Queryable.TakeWhile(source, predicate);
    }

    /// <summary>
    /// Returns elements from a sequence as long as a specified condition is true. The element's index is used in the logic of the predicate function.
    /// </summary>
    public static IEntityQuery<TSource> TakeWhile<TSource>(this IEntityQuery<TSource> source, Expression<Func<TSource, int, bool>> predicate) {
      return (IEntityQuery<TSource>) Queryable.TakeWhile(source, predicate);
    }

    /// <summary>
    /// Performs a subsequent ordering of the elements in a sequence in ascending order according to a key.
    /// </summary>
    public static IEntityQuery<TSource> ThenBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      // ThenBy and ThenByDescending cast to IOrderedQueryable<TSource>. A query with no earlier
      // OrderBy must still implement that interface or the cast throws.
      return (IEntityQuery<TSource>) Queryable.ThenBy((IOrderedQueryable<TSource>) source, keySelector);
    }

    /// <summary>
    /// Performs a subsequent ordering of the elements in a sequence in ascending order by using a specified comparer.
    /// </summary>
    public static IEntityQuery<TSource> ThenBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer) {
      return (IEntityQuery<TSource>) Queryable.ThenBy((IOrderedQueryable<TSource>) source, keySelector, comparer);
    }

    /// <summary>
    /// Performs a subsequent ordering of the elements in a sequence in descending order, according to a key.
    /// </summary>
    public static IEntityQuery<TSource> ThenByDescending<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      return (IEntityQuery<TSource>) Queryable.ThenByDescending((IOrderedQueryable<TSource>) source, keySelector);
    }


    /// <summary>
    /// Performs a subsequent ordering of the elements in a sequence in descending order by using a specified comparer.
    /// </summary>
    public static IEntityQuery<TSource> ThenByDescending<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer) {
      return (IEntityQuery<TSource>) Queryable.ThenByDescending((IOrderedQueryable<TSource>) source, keySelector, comparer);
    }


    /// <summary>
    /// Produces the set union of two sequences.
    /// </summary>
    public static IEntityQuery<TSource> Union<TSource>(this IEntityQuery<TSource> source1, IEnumerable<TSource> source2) {
      var query = source2 as IEntityQuery<TSource>;
      if (query == null) {
        throw new InvalidOperationException("'a.Union(b)' where a is IEntityQuery<TSource> requires that 'b' also implement IEntityQuery<TSource>");
      }
      return (IEntityQuery<TSource>) Queryable.Union(source1, query);
    }


    /// <summary>
    /// Produces the set union of two sequences by using a specified IEqualityComparer<T>.
    /// </summary>
    public static IEntityQuery<TSource> Union<TSource>(this IEntityQuery<TSource> source1, IEnumerable<TSource> source2, IEqualityComparer<TSource> comparer) {
      // Unlike the overload without a comparer, this one does not check source2, so any
      // IEnumerable reaches Queryable.Union.
      return (IEntityQuery<TSource>) Queryable.Union(source1, source2, comparer);
    }

    /// <summary>
    /// Returns a new query containing those results from the original query that correspond with elements in the original query 
    /// that satisfy an filter based on the specified condition. The element's index is used in the logic of the predicate function. 
    /// </summary>
    public static IEntityQuery<TSource> Where<TSource>(this IEntityQuery<TSource> source1, Expression<Func<TSource, int, bool>> predicate) {
      return (IEntityQuery<TSource>) Queryable.Where(source1, predicate);
    }


    /// <summary>
    /// Returns a new query containing those results from the original query that correspond with elements in the original query 
    /// that satisfy an filter based on the specified condition. 
    /// </summary>
    public static IEntityQuery<TSource> Where<TSource>(this IEntityQuery<TSource> source1, Expression<Func<TSource, bool>> predicate) {
      return (IEntityQuery<TSource>) Queryable.Where(source1, predicate);
    }

   
    /// <summary>
    /// Returns a new query containing those results from the original query that correspond with elements in the original query 
    /// that satisfy an filter specified by the predicateDescription. The type parameter needs to match the <see cref="IPredicateDescription.InstanceType"/>
    /// of the predicates description - which is not used anywhere else for the filter. 
    /// </summary>
    public static IEntityQuery Where(this IEntityQuery source, IPredicateDescription predicateDescription) {
      var sourceQuery = ToEntityQuery(source);
      CheckElementTypeCompatibility(source.ElementType, predicateDescription.InstanceType);
      // Same pattern as OrderBySelector: the call to ToEntityQuery only validates the query type,
      // and the element type check must pass before the delegate casts source to
      // IEntityQuery<InstanceType>. The null cast in the prototype picks the IPredicateDescription
      // overload of Where.
      var ss = ToStrongEntityQuery<IEntityQuery<String>, EntityQuery<string>, IPredicateDescription, IEntityQuery>(q => q.Where((IPredicateDescription) null), source.ElementType, predicateDescription, null);
      return ss(source);
    }

    /// <summary>
    /// Returns a new query containing those results from the original query that correspond with elements in the original query 
    /// that satisfy an filter specified by the predicateDescription. The type parameter needs to match the <see cref="IPredicateDescription.InstanceType"/>
    /// of the predicates description - which is not used anywhere else for the filter. 
    /// </summary>
    public static EntityQuery<TSource> Where<TSource>(this IEntityQuery<TSource> source, IPredicateDescription predicateDescription) {
      // The cast to IQueryable<TSource> sends the call to the IQueryable Where overload rather
      // than back into this method. The result must be an EntityQuery<TSource> or the cast throws.
      return (EntityQuery<TSource>) ((IQueryable<TSource>) source).Where(predicateDescription.ToPredicate<TSource>());
    }

    /// <summary>
    /// Returns an entity query that can be used to retrieve all the related entities of this entity. Since no explicit return type is returned
    /// no IEntityManager is attached to the return query.  If you need to attach an IEntityManager, call query.With(em).
    /// </summary>
    public static EntityQuery<T> ToQuery<T>(this T entity) where T : Entity {
      var wrapper = EntityWrapper.Wrap(entity);
      var query = IBE.EntityQueryBuilder.BuildQuery(wrapper.EntityKey);
      // The query is tied to the entity's own manager, which can be null for a detached entity.
      // Execution then falls back to DefaultManager.
      query.EntityManager = wrapper.EntityManager;
      return CastToTypedQuery<T>(query);
    }

    /// <summary>
    /// Returns an entity query that can be used to retrieve all the entities in this group. Since no explicit return type is returned
    /// no IEntityManager is attached to the return query.  If you need to attach an IEntityManager, call query.With(em).
    /// </summary>
    public static EntityQuery<T> ToQuery<T>(this IEnumerable<T> entities) where T : Entity {
      // Rejects an empty list up front, because no key list or EntityManager could be taken from
      // it. Any() enumerates the sequence once, and WrapAll enumerates it again.
      if (!entities.Any()) throw new ArgumentOutOfRangeException("An empty list is not a valid argument to the ToQuery method");
      var wrappers = EntityWrapper.WrapAll(entities);
      var query = IBE.EntityQueryBuilder.BuildQuery(wrappers.Select(e => e.EntityKey));
      // Always true after the emptiness check above, unless WrapAll drops items. The manager is
      // taken from the first entity only; entities from other managers are not checked.
      if (wrappers.Any()) {
        query.EntityManager = wrappers.First().EntityManager;
      }
      return CastToTypedQuery<T>(query);
    }

    /// <summary>
    /// Returns an entity query that can be used to retrieve all the entities in this group. Since no explicit return type is returned
    /// no IEntityManager is attached to the return query.  If you need to attach an IEntityManager, call query.With(em).
    /// </summary>
    public static EntityQuery<T> ToQuery<T>(this List<T> entities) where T : Entity {
        // AsEnumerable moves the call to the IEnumerable<T> overload; without it this overload
        // would call itself.
        return ToQuery(entities.AsEnumerable());
    }

    /// <summary>
    /// Returns an entity query that can be used to retrieve all the entities in this group. Since no explicit return type is returned
    /// no IEntityManager is attached to the return query.  If you need to attach an IEntityManager, call query.With(em).
    /// </summary>
    public static EntityQuery<T> ToQuery<T>(this RelatedEntityList<T> entities) where T : Entity {
      return ToQuery(entities.AsEnumerable());
    }
     
    /// <summary>
    /// A builder that already returns EntityQuery&lt;T&gt; is passed through. Otherwise
    /// OfType&lt;T&gt; narrows an untyped query, and the provider must return an
    /// EntityQuery&lt;T&gt; for the final cast to succeed.
    /// </summary>
    internal static EntityQuery<T> CastToTypedQuery<T>(EntityQuery query) where T : class {
      var typedQuery = query as EntityQuery<T>;
      if (typedQuery != null) return typedQuery;
      var anonymousQuery = query as IQueryable;
      var result = anonymousQuery.OfType<T>();
      return (EntityQuery<T>) result;
    }

    /// <summary>
    /// Converts a query into a scalar query that can be executed asynchronously.
    /// </summary>
    public static IEntityScalarQuery<T> AsScalarAsync<T>(this IEntityQuery<T> query) {
      // Throws InvalidCastException unless the query is the concrete EntityQuery<T>.
      return new EntityScalarQuery<T>((EntityQuery<T>)query);
    }

    /// <summary>
    /// A query with no EntityManager runs against EntityManager.DefaultManager. Every Execute,
    /// ExecuteAsync and untyped FirstOrNullEntity call goes through here.
    /// </summary>
    private static EntityManager GetEntityManager(IEntityQuery query) {
      var em = query.EntityManager;
      if (em == null) {
        return EntityManager.DefaultManager;
      }
      return em;
    }

    internal static void CheckElementTypeCompatibility(Type elementType, Type instanceType) {
      // Types must match exactly; a subclass or base type of the element type is rejected.
      if (elementType != instanceType) {
        var msg = String.Format("The ElementType of this query '{0}' does not match the InstanceType of the specified selector '{1}'.", elementType, instanceType);                                                                                                             
        throw new Exception(msg);
      }
    }

    // key assumption is that TIn and TOut are the same generic type definition.. only difference is <List>T vs List<T> etc.
    internal static Func<IEntityQuery, TResult> ToStrongEntityQuery<TIn, TOut, TArg,TResult>(Expression<Func<TIn, TOut>> prototypeLambda, Type instanceType, TArg parameter, TResult resultPrototype) {
      // Builds IEntityQuery<instanceType> at run time so an untyped query can reach a generic
      // overload whose T is known only from the selector or predicate. The prototype lambda names
      // the method by example; its string type argument only picks the overload and is swapped for
      // instanceType by TypeFns.GetMethodByExample.
      var entityType = typeof(IEntityQuery<>).MakeGenericType(instanceType);
      // The compiled delegate takes the untyped IEntityQuery and casts it inside, so a caller can
      // invoke it without knowing T. The cast throws InvalidCastException if the runtime query
      // does not implement IEntityQuery<instanceType>.
      var inParam = Expression.Parameter(typeof(IEntityQuery));
      var convertIn = Expression.Convert(inParam, entityType);
      var methodInfo = TypeFns.GetMethodByExample(prototypeLambda, instanceType);
      // The argument is baked in as a constant, so each call compiles a new delegate bound to that
      // one selector or predicate; the delegate is not cached.
      var mce = Expression.Call(methodInfo, convertIn, Expression.Constant(parameter));
      // Converts the typed result back to TResult; resultPrototype is passed as null and only lets
      // the compiler infer TResult.
      var convertOut = Expression.Convert(mce, typeof(TResult));
      var lambda = Expression.Lambda(convertOut, inParam);
      return (Func<IEntityQuery, TResult>) lambda.Compile();
    }



  }
  #endregion


}
