using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using FensaFen.Linq;
using FensaFen.Core;
using System.Collections;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Extension methods to explicitly support FensaFen entity queries.
  /// </summary>
  public static class EntityQueryExtensions {
    /// <summary>
    /// Gets the set of types that are referenced by this entity query, including any types included by <see cref="To.EntityQueryExtensions.Include{TQuery}(TQuery, String)">Include</see>.  
    /// </summary>
    /// <param name="query">The query.</param>
    /// <param name="includeIncludes">Whether to also include the set of included type in the referenced types (defaults to true if not specified)</param>
    public static ISet<Type> GetReferencedEntityTypes(this IEntityQuery query, Boolean includeIncludes = true) {
      ISet<Type> types = EntityQueryTypeVisitor.GetReferencedEntityTypes(query);
      // Include types are added only for concrete EntityQuery instances, and only when
      // includeIncludes is true. Any other IEntityQuery gets only the types found by the visitor.
      if (includeIncludes && query is EntityQuery) {
        // UnionWith adds to the set the visitor returned, so included types that are also
        // referenced appear only once.
        types.UnionWith(GetIncludedEntityTypes((EntityQuery)query));
      }
      return types;

    }
    /// <summary>
    /// Gets the set of types that are referenced by the <see cref="To.EntityQueryExtensions.Include{TQuery}(TQuery, String)">Include</see> paths of this entity query.  
    /// </summary>
    /// <param name="query">The query.</param>
    public static ISet<Type> GetIncludedEntityTypes(this EntityQuery query) {
      var types = new HashSet<Type>();
      var includes = query.IncludePaths;
      // With no include paths this returns an empty set, and QueryableType is never read.
      if (!includes.Any()) return types;
      // Every include path is resolved starting from the query's root type.
      var entityType = query.QueryableType;
      // Each include path is resolved on its own, so one unresolvable path does not stop the other
      // paths from contributing types.
      includes.ForEach(ip => {
        try {
          // ToList drains the lazy path walk inside the try before anything is merged. A path that
          // fails partway therefore adds none of its types. For example, with "Orders.Bogus", the
          // type found for Orders is dropped along with the error.
          types.UnionWith(GetEntityTypesAlongPath(entityType, ip, true).ToList());
        } catch { }
      });
      return types;
    }

    /// <summary>
    /// This is a lazy iterator that walks a dotted path one property at a time. Each step looks up
    /// the next name on the type yielded by the step before. "Orders.Customer" yields the entity
    /// type reached through Orders, then the type of Customer on that type.
    /// </summary>
    private static IEnumerable<Type> GetEntityTypesAlongPath(Type entityType, String propertyPath, Boolean throwExceptionOnError = false) {
      string[] splitIp = propertyPath.Split('.');
      foreach (var prop in splitIp) {
        // Property names are resolved against the current type, which changes each step. They are
        // never resolved against the root type.
        var pinfo = TypeFns.FindPropertyCached(entityType, prop);
        if (pinfo == null) {
          // In throwing mode, the first name that cannot be resolved stops the walk with an
          // exception naming the whole path.
          if (throwExceptionOnError) {
            string message = String.Format(
              "Query Include error - Unable to resolve property path of '{0}' from entity type of '{1}'",
              propertyPath, entityType.ToString());
            throw new Exception(message);
          }
          // In non-throwing mode, the walk stops quietly. Callers get only the types resolved
          // before the bad name.
          break;
        }
        // A step whose property is neither an entity nor a collection of entities yields null
        // here.
        entityType = GetEntityType(pinfo);
        yield return entityType;

      }
    }

    /// <summary>
    /// This maps a property to the entity type it leads to. A direct entity property gives its own
    /// type, and a collection gives its element type. Anything else gives null.
    /// </summary>
    private static Type GetEntityType(PropertyInfo pinfo) {
      if (EntityMetadata.IsEntityType(pinfo.PropertyType)) {
        return pinfo.PropertyType;
      }
      // The element type is checked only after the property type itself fails the entity test.
      Type elementType = TypeFns.GetElementType(pinfo.PropertyType);
      if (EntityMetadata.IsEntityType(elementType)) {
        return elementType;
      }
      return null;
    }

    /// <summary>
    /// Returns a filtered version of this query.  Any entities returned in this query will be filtered by one or more of the
    /// filters contained within the supplied <see cref="EntityQueryFilterCollection">filters</see> before being returned 
    /// themselves.   
    /// </summary>
    /// <remarks>
    /// <para>This method can be called anytime prior to calling an execute method on a query, including queries with
    ///  <see cref="To.EntityQueryExtensions.Where{TSource}(IEntityQuery{TSource}, IPredicateDescription)">Where</see> clauses, 
    ///  <see cref="To.EntityQueryExtensions.OrderBy{TSource,TKey}(IEntityQuery{TSource}, IList{ISortSelector})">OrderBy</see> clauses, etc.
    /// </para>
    /// <para>
    /// The filter is not persisted with the query.  To always apply a filter, it would need to be specified within a function
    /// that constructs the query(s).   Alternately, consider creating a <see cref="EntityQueryFilterVisitor">filter visitor</see>
    /// that can be applied on a global level. 
    /// </para>
    /// </remarks>  
    /// <param name="query">The query to be filtered.</param>
    /// <param name="filters">The collection of <see cref="IEntityQueryFilter">filters</see> containing one or more filters that will
    /// be used to filter the resulting query.  The supplied filter instances may be filters that are shared and contain query agnostic
    /// filtering logic.
    /// </param>
    public static TQuery Filter<TQuery>(this TQuery query, EntityQueryFilterCollection filters)
      where TQuery : ITypedEntityQuery {
      // The query must actually be an EntityQuery; any other ITypedEntityQuery fails this cast.
      EntityQuery baseQuery = (EntityQuery)(object)query;
      var visitor = new EntityQueryFilterVisitor(filters);
      // The visitor builds the filtered query, and the result is cast back so callers keep their
      // static query type.
      var newQuery = visitor.FilterQuery(baseQuery);
      return (TQuery)(object)newQuery;
    }

    /// <summary>
    /// Returns a filtered version of this query. An entity of type 'T' returned in this query will be filtered by the supplied <paramref name="filter"/> 
    /// before being returned itself.   
    /// </summary>
    /// <remarks>
    /// <para>This method can be called anytime prior to calling an execute method on a query, including queries with
    ///  <see cref="To.EntityQueryExtensions.Where{TSource}(IEntityQuery{TSource}, IPredicateDescription)">Where</see> clauses, 
    ///  <see cref="To.EntityQueryExtensions.OrderBy{TSource,TKey}(IEntityQuery{TSource}, IList{ISortSelector})">OrderBy</see> clauses, etc.
    /// </para>
    /// <para>
    /// The filter is not persisted with the query.  To always apply a filter, it would need to be specified within a function
    /// that constructs the query(s).   Alternately, consider creating a <see cref="EntityQueryFilterVisitor">filter visitor</see>
    /// that can be applied on a global level. 
    /// </para>
    /// </remarks>  
    /// <param name="query">The query to be filtered.</param>
    /// <param name="filter">The filter function that will
    /// be used to filter the resulting query.  The supplied filter instances may be filters that are shared and contain query agnostic
    /// filtering logic.
    /// </param>
    public static TQuery Filter<TQuery, T>(this TQuery query, Func<IQueryable<T>, IQueryable<T>> filter)
      where T : class
      where TQuery : ITypedEntityQuery {
      // The query must be a concrete EntityQuery here as well.
      EntityQuery baseQuery = (EntityQuery)(object)query;
      var visitor = new EntityQueryFilterVisitor();
      // This visitor carries only this one filter, for entities of type T.
      visitor.AddFilter(filter);
      var newQuery = visitor.FilterQuery(baseQuery);
      return (TQuery)(object)newQuery;
    }

    /// <summary>
    /// Returns a new query that builds upon this query and also expands the query to include
    /// related entities described by the specified <paramref name="propertyPath"/>.
    /// </summary>
    /// <param name="query"></param>
    /// <param name="propertyPath"></param>
    /// <returns></returns>
    public static TQuery Include<TQuery>(this TQuery query, string propertyPath)
      where TQuery : ITypedEntityQuery
    {      
      // Include works only on concrete EntityQuery instances.
      EntityQuery baseQuery = (EntityQuery)(object)query;
      // The path is passed as-is; whether it can be resolved is not checked here.
      // GetIncludedEntityTypes resolves paths later and skips any that fail.
      return (TQuery)(object)baseQuery.AddIncludePaths(new string[] { propertyPath });
    }

    /// <summary>
    /// Returns a new query that builds upon this query and also expands the query to include
    /// related entities described by the specified <paramref name="expr"/>.
    /// </summary>
    /// <typeparam name="T">The type of the source entity</typeparam>
    /// <param name="query"></param>
    /// <param name="expr"></param>
    /// <returns></returns>
    public static IEntityQuery<T> Include<T>(this IEntityQuery<T> query, Expression<Func<T, object>> expr) {
      EntityQuery baseQuery = (EntityQuery)(object)query;
      // The lambda is turned into the dotted string form used by the string-based Include. For
      // example, x => x.Customer becomes "Customer".
      string ip = FensaFen.Core.PropertyPath.For<T>(expr);
      // The result of AddIncludePaths is cast to the generic EntityQuery<T>.
      return (EntityQuery<T>)baseQuery.AddIncludePaths(new string[] { ip });
    }

    /// <summary>
    /// Executes the query.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <returns></returns>
    public static IEnumerable Execute(this IEntityQuery query) {
      // The query's own EntityManager is used when it has one; otherwise the fallback in
      // GetEntityManager applies.
      var entityManager = GetEntityManager(query);
      return entityManager.ExecuteQuery(query);
    }

    /// <summary>
    /// Execute this query asynchronously.
    /// </summary>
    /// <param name="query">The query to execute.</param>
    public static EntityQueryOperation<T> ExecuteAsync<T> (this IEntityQuery<T> query) {
      // No callback is passed, so the caller has to watch the returned operation for completion.
      var entityManager = GetEntityManager(query);
      return entityManager.ExecuteQueryAsync<T>(query, null);
    }

    /// <summary>
    /// Execute this query asynchronously.
    /// </summary>
    /// <param name="query">The query to execute.</param>
    /// <param name="userCallback">User defined method to be called at completion of async operation.</param>
    /// <param name="userState">User defined object to be passed to callback method.</param>
    public static EntityQueryOperation<T> ExecuteAsync<T>(this IEntityQuery<T> query, Action<EntityQueryOperation<T>> userCallback, object userState = null) {
      var entityManager = GetEntityManager(query);
      return entityManager.ExecuteQueryAsync<T>(query, userCallback, userState);
    }

    /// <summary>
    /// Execute this query asynchronously.
    /// </summary>
    /// <param name="query">The query to execute.</param>
    public static EntityQueryOperation ExecuteAsync(this IEntityQuery query) {
      // This is the untyped counterpart; it likewise passes no callback.
      var entityManager = GetEntityManager(query);
      return entityManager.ExecuteQueryAsync(query, null);
    }

    /// <summary>
    /// Execute this query asynchronously.
    /// </summary>
    /// <param name="query">The query to execute.</param>
    /// <param name="userCallback">User defined method to be called at completion of async operation.</param>
    /// <param name="userState">User defined object to be passed to callback method.</param>
    public static EntityQueryOperation ExecuteAsync(this IEntityQuery query, Action<EntityQueryOperation> userCallback, object userState=null) {
      var entityManager = GetEntityManager(query);
      return entityManager.ExecuteQueryAsync(query, userCallback, userState);
    }

    /// <summary>
    /// Execute the query.
    /// </summary>
    /// <param name="query">The query to execute.</param>
    public static IEnumerable<T> Execute<T>(this IEntityQuery<T> query) {
      var entityManager = GetEntityManager(query);
      return entityManager.ExecuteQuery(query);
    }

    /// <summary>
    /// Return a new query that is the same as the old query except that it will query against the specified EntityManager instead.   
    /// </summary>
    /// <typeparam name="TQuery"></typeparam>
    /// <param name="query">The original query against its original EntityManager</param>
    /// <param name="em">The EntityManager to switch to</param>
    /// <returns></returns>
    public static TQuery With<TQuery>(this TQuery query, EntityManager em) where TQuery : IEntityQuery {
      // If the manager is unchanged, the same instance is returned and nothing is cloned.
      if (query.EntityManager == em) return query;
      // The switch is made on a clone, so the original query stays bound to its old manager.
      var newQuery = (TQuery)query.Clone();
      newQuery.EntityManager = em;
      return newQuery;
    }

    /// <summary>
    /// Returns a new query that is identical to this query, but uses the specified <paramref name="qs"/>
    /// instead of this query's QueryStrategy.
    /// </summary>
    /// <typeparam name="TQuery"></typeparam>
    /// <param name="query"></param>
    /// <param name="qs">The <see cref="QueryStrategy"/> to use for the new query.</param>
    /// <returns></returns>
    public static TQuery With<TQuery>(this TQuery query, QueryStrategy qs) where TQuery : IEntityQuery {
      // If the strategy is unchanged, the same instance is returned.
      if (query.QueryStrategy == qs) return query;
      // The clone is changed, never the source query.
      var newQuery = (TQuery)query.Clone();
      newQuery.QueryStrategy = qs;
      return newQuery;
    }

    /// <summary>
    /// Return a new query that is the same as the old query except that it's EntityManager and QueryStrategy and
    /// set to the new values specified
    /// </summary>
    /// <typeparam name="TQuery"></typeparam>
    /// <param name="query">The original query</param>
    /// <param name="em">The new EntityManager</param>
    /// <param name="qs">The new QueryStrategy</param>
    /// <returns></returns>
    public static TQuery With<TQuery>(this TQuery query, EntityManager em, QueryStrategy qs) where TQuery : IEntityQuery {
      // A clone is made when either value differs. Both values are then written onto it, even if
      // only one of them changed.
      if ((query.EntityManager == em) && (query.QueryStrategy == qs)) return query;
      var newQuery = (TQuery)query.Clone();
      newQuery.EntityManager = em;
      newQuery.QueryStrategy = qs;
      return newQuery;
    }

    /// <summary>
    /// Returns the first object within the query if one exists, otherwise returns an entity instance of the specified type that is 
    /// "null". The null entity will return a default value for all properties and reject attempts to set any property ... it can also
    /// be identified as "null" by checking <see cref="EntityManager.IsNullEntity(Object)">EntityManager.IsNullEntity(Object)</see>
    /// </summary>
    /// <remarks>
    /// This method will always return a value unless the query is invalid or returns more than one entity.  
    /// This method is intended to be used with navigation properties as an alternative to the common practice of 
    /// using the ?? operator to substitute a default value when a navigation property does not exist.  Using a null entity instance
    /// also demonstrates how this query framework abstracts away the concept of nulls in C# and replaces it with a more QBE
    /// oriented concept.
    /// </remarks>
    /// <param name="query">The query to execute</param>
    /// <returns></returns>
    public static object FirstOrNullEntity(this IEntityQuery query) {
      // A query that is also an IQueryable is run through LINQ FirstOrDefault; any other entity
      // query is executed in full and the first item taken from the result.
      var first = query is IQueryable
        ? (object)((IQueryable)query).FirstOrDefault()
        : query.Execute().Cast<object>().FirstOrDefault();
      // A result counts as found only if it is non-null and not detached; a detached entity is
      // replaced by the null entity just like an empty result. The null check runs first, so Wrap
      // is never handed null.
      if (first == null || EntityStateFns.IsDetached(EntityAspect.Wrap(first).EntityState)) {
        // The null entity comes from the query's EntityManager (or the fallback manager when it
        // has none) and uses the query's ElementType.
        return GetEntityManager(query).GetNullEntity(query.ElementType);
      } else {
        return first;
      }
    }

    /// <summary>
    /// Returns the first element of a sequence, or the first element of a sequence that 
    /// satisfies a specified condition.  If a query is empty, then an "entity instance" 
    /// of type <typeparamref name="TEntity"/> that is 
    /// "null" is returned.  The null entity will return a default value for all properties and reject attempts to 
    /// set any property ... it can also
    /// be identified as "null" by checking <see cref="EntityManager.IsNullEntity(Object)">EntityManager.IsNullEntity(Object)</see>.
    /// </summary>
    /// <remarks>
    /// This method will always return a value unless the query is invalid or returns more than one entity.  
    /// This method is intended to be used with navigation properties as an alternative to the common practice of 
    /// using the ?? operator to substitute a default value when a navigation property does not exist.  Using a null entity instance
    /// also demonstrates how this query framework abstracts away the concept of nulls in C# and replaces it with a more QBE
    /// oriented concept.
    /// </remarks>
    /// <typeparam name="TEntity">The type of entity query to execute</typeparam>
    /// <param name="source"></param>
    /// <returns></returns>
    public static TEntity FirstOrNullEntity<TEntity>(this IQueryable<TEntity> source) where TEntity : class {
      // Only entity queries have an EntityManager to supply a null entity; any other IQueryable is
      // rejected.
      var source1 = source as IEntityQuery<TEntity>;
      if (source1 == null) throw new Exception("Only supports IEntityQueries");
      return source1.FirstOrNullEntity();
    }

    /// <summary>
    /// Returns the first element of a sequence , or the first element of a sequence that 
    /// satisfies a specified condition.   If a query is empty, then an "entity instance" 
    /// of type <typeparamref name="TEntity"/> that is 
    /// "null" is returned.  The null entity will return a default value for all properties and reject attempts to 
    /// set any property ... it can also
    /// be identified as "null" by checking <see cref="EntityManager.IsNullEntity(Object)">EntityManager.IsNullEntity(Object)</see>
    /// </summary>
    /// <remarks>
    /// This method will always return a value unless the query is invalid or returns more than one entity.  
    /// This method is intended to be used with navigation properties as an alternative to the common practice of 
    /// using the ?? operator to substitute a default value when a navigation property does not exist.  Using a null entity instance
    /// also demonstrates how this query framework abstracts away the concept of nulls in C# and replaces it with a more QBE
    /// oriented concept.
    /// </remarks>
    /// <typeparam name="TEntity">The type of entity query to execute</typeparam>
    /// <param name="source1"></param>
    /// <param name="predicate">A function to test each element for a condition.</param>
    /// <returns></returns>
    public static TEntity FirstOrNullEntity<TEntity>(this IQueryable<TEntity> source1, Expression<Func<TEntity, bool>> predicate) where TEntity : class {
      // Only entity queries are accepted here, for the same reason.
      var source = source1 as IEntityQuery<TEntity>;
      if (source == null) throw new Exception("Only supports IEntityQueries");
      return source.FirstOrNullEntity(predicate);
    }

    /// <summary>
    /// Returns the first element of a sequence, or the first element of a sequence that 
    /// satisfies a specified condition.  If a query is empty, then an "entity instance" 
    /// of type <typeparamref name="TEntity"/> that is 
    /// "null" is returned.  The null entity will return a default value for all properties and reject attempts to 
    /// set any property ... it can also
    /// be identified as "null" by checking <see cref="EntityManager.IsNullEntity(Object)">EntityManager.IsNullEntity(Object)</see>.
    /// </summary>
    /// <remarks>
    /// This method will always return a value unless the query is invalid or returns more than one entity.  
    /// This method is intended to be used with navigation properties as an alternative to the common practice of 
    /// using the ?? operator to substitute a default value when a navigation property does not exist.  Using a null entity instance
    /// also demonstrates how this query framework abstracts away the concept of nulls in C# and replaces it with a more QBE
    /// oriented concept.
    /// </remarks>
    /// <typeparam name="TEntity">The type of entity query to execute</typeparam>
    /// <param name="source1"></param>
    /// <returns></returns>
    public static TEntity FirstOrNullEntity<TEntity>(this IEntityQuery<TEntity> source1) where TEntity : class {
      // The same found-or-null-entity rule applies here, using the typed GetNullEntity.
      var first = source1.FirstOrDefault();
      if (first == null || EntityStateFns.IsDetached(EntityAspect.Wrap(first).EntityState)) {
        return GetEntityManager(source1).GetNullEntity<TEntity>();
      } else {
        return first;
      }
    }

    /// <summary>
    /// Returns the first element of a sequence, or the first element of a sequence that 
    /// satisfies a specified condition.  If a query is empty, then an "entity instance" 
    /// of type <typeparamref name="TEntity"/> that is 
    /// "null" is returned.  The null entity will return a default value for all properties and reject attempts to 
    /// set any property ... it can also
    /// be identified as "null" by checking <see cref="EntityManager.IsNullEntity(Object)">EntityManager.IsNullEntity(Object)</see>
    /// </summary>
    /// <remarks>
    /// This method will always return a value unless the query is invalid or returns more than one entity.  
    /// This method is intended to be used with navigation properties as an alternative to the common practice of 
    /// using the ?? operator to substitute a default value when a navigation property does not exist.  Using a null entity instance
    /// also demonstrates how this query framework abstracts away the concept of nulls in C# and replaces it with a more QBE
    /// oriented concept.
    /// </remarks>
    /// <typeparam name="TEntity">The type of entity query to execute</typeparam>
    /// <param name="source1"></param>
    /// <param name="predicate">A function to test each element for a condition.</param>
    /// <returns></returns>
    public static TEntity FirstOrNullEntity<TEntity>(this IEntityQuery<TEntity> source1, Expression<Func<TEntity, bool>> predicate) where TEntity : class {
      // The predicate narrows the query before the first item is taken. A match that is detached
      // still yields the null entity.
      var first = source1.FirstOrDefault(predicate);
      if (first == null || EntityStateFns.IsDetached(EntityAspect.Wrap(first).EntityState)) {
        return GetEntityManager(source1).GetNullEntity<TEntity>();
      } else {
        return first;
      }
    }

    /// <summary>
    /// Determines whether all the elements of a sequence satisfy a condition.
    /// </summary>
    /// <remarks>
    /// This method is close to the standard LINQ query extension of <see cref="System.Linq.Queryable.All{TSource}(IQueryable{TSource}, Expression{Func{TSource, Boolean}})">All</see>.  
    /// Unlike the standard method this method can accept either a dynamic or static LINQ based  
    /// <see cref="IPredicateDescription">predicate</see>.  Also, unlike the standard method it will immediately execute the query
    /// when called.
    /// </remarks> 
    /// <param name="query">The source query</param>
    /// <param name="predicateDescription">An <see cref="Dynamic.IPredicateDescription">IPredicateDescription</see> to apply to the result
    /// of this query.</param>
    /// <returns>
    /// true if every element of the source sequence passes the test in the specified predicate; otherwise, false.
    /// </returns>
    public static Boolean All(this ITypedEntityQuery source, IPredicateDescription predicateDescription) {
      // This forwards to the IPredicateDescription overload of All on IQueryable.
      return ((IQueryable)source).All(predicateDescription);
    }

    /// <summary>
    /// Determines whether a query returns any results.
    /// </summary>
    /// <param name="source">The source query</param>
    /// <returns>
    /// True if this query returns any results; otherwise, false.
    /// </returns>
    public static Boolean Any(this ITypedEntityQuery source) {
      // This is the untyped form; it is answered through the non-generic IQueryable.
      return ((IQueryable)source).Any();
    }

    /// <summary>
    /// Determines whether a sequence contains any elements.
    /// </summary>
    /// <param name="source">The source query</param>
    /// <returns>
    /// True if the source sequence constains any elements; otherwise, false.
    /// </returns>
    public static Boolean Any<T>(this IEntityQuery<T> source) {
      return ((IQueryable<T>)source).Any();
    }

    /// <summary>
    /// Determines whether a query returns any results that satisfies a specified condition.
    /// </summary>
    /// <remarks>
    /// This method is close to the standard LINQ query extension <see cref="System.Linq.Queryable.Any{TSource}(IQueryable{TSource}, Expression{Func{TSource, Boolean}})">Any</see>.  
    /// Unlike the standard method this method can accept either a dynamic or static LINQ based  
    /// <see cref="IPredicateDescription">predicate</see>.  Also, unlike the standard method it will immediately execute the query
    /// when called.
    /// </remarks> 
    /// <param name="source">The source query</param>
    /// <param name="predicateDescription">An <see cref="Dynamic.IPredicateDescription">IPredicateDescription</see> to apply to the result
    /// of this query.</param>
    /// <returns>
    /// True if this query returns any results; otherwise, false.
    /// </returns>
    public static Boolean Any(this ITypedEntityQuery source, IPredicateDescription predicateDescription) {
      return ((IQueryable)source).Any(predicateDescription);
    }

    /// <summary>
    /// Casts the elements of this query to the specified type.
    /// </summary>
    /// <typeparam name="TResult">The type to cast the elements of source to.</typeparam>
    /// <param name="source">The untyped <see cref="ITypedEntityQuery">ITypedEntityQuery</see></param>
    /// <returns>
    ///  An <see cref="IEntityQuery{TResult}">IEntityQuery{TResult}</see> that contains each element of the source sequence cast to the specified type.
    /// </returns>
    public static IEntityQuery<TResult> Cast<TResult>(this ITypedEntityQuery source) {
      // The result of Cast must itself be an entity query, or this cast throws.
      return (IEntityQuery<TResult>)((IQueryable)source).Cast<TResult>();
    }

    /// <summary>
    /// Concatenates two sequences.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of the input sequences.</typeparam>
    /// <param name="source1">The first sequence to concatenate.</param>
    /// <param name="source2">
    /// The sequence to concatenate to the first sequence. 
    /// Note this parameter must also be an IEntityQuery.&lt; TSource&gt;
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> that contains the concatenated elements of the two sequences.
    /// </returns>
    public static IEntityQuery<TSource> Concat<TSource>(this IEntityQuery<TSource> source1, IEnumerable<TSource> source2) {
      // The second sequence must also be an entity query, so the combined query can still be cast
      // back to IEntityQuery.
      var source2b = source2 as IEntityQuery<TSource>;
      if (source2b == null) throw new InvalidOperationException("'a.Concat(b)' where a is IEntityQuery<TSource> requires that 'b' also implement IEntityQuery<TSource>");
      // The concatenation is built through the generic IQueryable operator on the first query.
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source1).Concat(source2b);
    }

    /// <summary>
    /// Determines whether this query contains a specified element.
    /// </summary>
    /// <remarks>
    /// This method is close to the standard LINQ query extension <see cref="System.Linq.Queryable.Contains{TSource}(IQueryable{TSource}, TSource)">Contains</see>.  
    /// Unlike the standard method this method will immediately execute the query
    /// when called.
    /// </remarks> 
    /// <param name="source">The source query</param>
    /// <param name="item">The object to locate in the sequence.</param>
    /// <returns>
    ///  True iff this query returns any results.
    /// </returns>
    public static Boolean Contains(this ITypedEntityQuery source, Object item) {
      // Contains goes through the non-generic IQueryable, so the item is passed in as an Object.
      return ((IQueryable)source).Contains(item);
    }

    /// <summary>
    /// Returns the number of elements in a sequence.
    /// </summary>
    /// <param name="source">The untyped <see cref="ITypedEntityQuery">ITypedEntityQuery</see>to be counted.</param>
    /// <returns>The number of elements in a sequence.</returns>
    public static Int32 Count(this ITypedEntityQuery source) {
      return ((IQueryable)source).Count();
    }

    /// <summary>
    /// Returns the number of elements in a sequence.
    /// </summary>
    /// <param name="source">The query to be counted.</param>
    /// <returns>The number of elements in a sequence.</returns>
    public static Int32 Count<T>(this IEntityQuery<T> source) {
      return ((IQueryable<T>)source).Count();
    }
    /// <summary>
    /// Returns a number that represents how many elements in the specified sequence satisfy a condition.
    /// </summary>
    /// <param name="source">The untyped <see cref="ITypedEntityQuery">ITypedEntityQuery</see> whose elements will be tested and counted.</param>
    /// <param name="predicateDescription">An <see cref="IPredicateDescription">IPredicateDescription</see> to test each element for a condition.</param>
    /// <returns>
    /// A number that represents how by many elements in the sequence satisfy the condition in the predicate function.
    /// </returns>
    public static int Count(this ITypedEntityQuery source, IPredicateDescription predicateDescription) {
      return ((IQueryable)source).Count(predicateDescription);
    }

    /// <summary>
    /// Returns the elements of the specified sequence or the type parameter's default value
    /// in a singleton collection if the sequence is empty.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">The sequence to return a default value for if it is empty.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> 
    /// object that contains default value for the TSource type if source is empty; otherwise, source.
    /// </returns>
    public static IEntityQuery<TSource> DefaultIfEmpty<TSource>(this IEntityQuery<TSource> source) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).DefaultIfEmpty();
    }
    /// <summary>
    /// Returns the elements of the specified sequence or the specified value in a singleton collection
    /// if the sequence is empty.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">The sequence to return a default value for if it is empty.</param>
    /// <param name="defaultValue">The value to return if the sequence is empty.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see>object that contains 
    /// defaultValue if source is empty; otherwise, source.
    /// </returns>
    public static IEntityQuery<TSource> DefaultIfEmpty<TSource>(this IEntityQuery<TSource> source, TSource defaultValue) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).DefaultIfEmpty(defaultValue);
    }

    /// <summary>
    /// Returns distinct elements from a sequence by using the default equality comparer to compare values.
    /// </summary>
    /// <param name="source">The source query</param>
    /// <returns>
    /// An <see cref="ITypedEntityQuery">ITypedEntityQuery</see> 
    /// that contains distinct elements from the source sequence.
    /// </returns>
    public static ITypedEntityQuery Distinct(this ITypedEntityQuery source) {
      // The Distinct result is cast to the concrete EntityQuery.
      return (EntityQuery)((IQueryable)source).Distinct();
    }

    /// <summary>
    /// Returns distinct elements from a sequence by using the default equality comparer to compare values.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>    
    /// <param name="source">The source query</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> 
    /// that contains distinct elements from the source sequence.
    /// </returns>
    public static IEntityQuery<TSource> Distinct<TSource>(this IEntityQuery<TSource> source) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).Distinct();
    }

    /// <summary>
    /// Produces the set difference of two sequences.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of the input sequences.</typeparam>
    /// <param name="source1">An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> whose elements that are not also
    /// in <paramref name="source2"/> will be returned.</param>
    /// <param name="source2">
    /// An <see cref="System.Collections.Generic.IEnumerable{TSource}">IEnumerable{TSource}</see> 
    /// whose elements that also occur
    /// in the first sequence will cause those elements to be removed from the returned sequence.  Note
    /// this parameter must also be an IEntityQuery.&lt; TSource&gt;
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see>
    /// that contains the set difference of the elements of two sequences.
    /// </returns>
    public static IEntityQuery<TSource> Except<TSource>(this IEntityQuery<TSource> source1, IEnumerable<TSource> source2) {
      // Except has the same rule: the second sequence must be an entity query as well.
      var source2b = source2 as IEntityQuery<TSource>;
      if (source2b == null) throw new InvalidOperationException("'a.Except(b)' where a is IEntityQueryable<TSource> requires that 'b' also implement IEntityQueryable<TSource>");
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source1).Except(source2b);
    }

    /// <summary>
    /// Correlates the elements of two sequences based on key equality and groups the results. 
    /// The default equality comparer is used to compare keys.
    /// </summary>
    /// <typeparam name="TOuter">Undocumented.</typeparam>
    /// <typeparam name="TInner">Undocumented.</typeparam>
    /// <typeparam name="TKey">Undocumented.</typeparam>
    /// <typeparam name="TResult">Undocumented.</typeparam>
    /// <param name="outer">An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> whose keys are matched with the <paramref name="inner"/> sequence.</param>
    /// <param name="inner">A source query with which to join the outer query.</param>
    /// <param name="outerKeySelector">
    /// An expression describing a function to extract the join key from each element 
    /// of the outer sequence.
    /// </param>
    /// <param name="innerKeySelector">
    /// An expression describing a function to extract the join key from each element of the inner sequence.
    /// </param>
    /// <param name="resultSelector">
    /// An expression describing a function to create a result
    /// element from an element from the outersequence and its one or more matching elements from the
    /// innersequence.
    /// </param>
    /// <returns>
    /// An <see cref="IEnumerable{T}">IEnumerable&lt;T&gt;</see> 
    /// that has elements of type TResult that are obtained by performing a grouped join on two sequences.
    /// </returns>
    public static IEntityQuery<TResult> Join<TOuter, TInner, TKey, TResult>(this IEntityQuery<TOuter> outer, IEnumerable<TInner> inner, Expression<Func<TOuter, TKey>> outerKeySelector, Expression<Func<TInner, TKey>> innerKeySelector, Expression<Func<TOuter, TInner, TResult>> resultSelector) {
      // The inner sequence is passed through as given; only the outer side has to be an entity
      // query here.
      return (IEntityQuery<TResult>)((IQueryable<TOuter>)outer).Join(inner, outerKeySelector, innerKeySelector, resultSelector);
    }

    /// <summary>
    /// Correlates the elements of two sequences based on key equality and groups the results. A 
    /// specified System.Collections.Generic.IEqualityComparer&lt; T&gt; is used to compare keys.
    /// </summary>
    /// <typeparam name="TOuter">Undocumented.</typeparam>
    /// <typeparam name="TInner">Undocumented.</typeparam>
    /// <typeparam name="TKey">Undocumented.</typeparam>
    /// <typeparam name="TResult">Undocumented.</typeparam>
    /// <param name="outer">An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> whose keys are matched with the <paramref name="inner"/> sequence.</param>
    /// <param name="inner">A source query with which to join the outer query.</param>
    /// <param name="outerKeySelector">
    /// An expression describing a function to extract the join key from each element of the outer sequence.
    /// </param>
    /// <param name="innerKeySelector">
    /// An expression describing a function to extract the join key from each element of the inner sequence.
    /// </param>
    /// <param name="resultSelector">
    /// An expression describing a function to create a result element from an element from the outer sequence and
    /// its one or more matching elements from the inner sequence.
    /// </param>
    /// <param name="comparer">
    /// An <see cref="System.Collections.Generic.IEqualityComparer{TSource}">IEqualityComparer{TSource}</see> to hash
    /// and compare keys.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TResult}">IEntityQuery{T}</see> 
    /// that has elements of type TResult that are obtained by performing a grouped join on two sequences.
    /// </returns>
    public static IEntityQuery<TResult> Join<TOuter, TInner, TKey, TResult>(this IEntityQuery<TOuter> outer, IEnumerable<TInner> inner, Expression<Func<TOuter, TKey>> outerKeySelector, Expression<Func<TInner, TKey>> innerKeySelector, Expression<Func<TOuter, TInner, TResult>> resultSelector, IEqualityComparer<TKey> comparer) {
      return (IEntityQuery<TResult>)((IQueryable<TOuter>)outer).Join(inner, outerKeySelector, innerKeySelector, resultSelector, comparer);
    }

    /// <summary>
    /// Filters the elements of an <see cref="ITypedEntityQuery">ITypedEntityQuery</see> based on a specified type.
    /// </summary>
    /// <remarks>
    /// This method is identical to Cast except that no errors are thrown if the cast fails.
    /// </remarks>
    /// <typeparam name="TResult">The type to filter the elements of the sequence on.</typeparam>
    /// <param name="source">The iqueryable</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TResult}">IEntityQuery&lt;TResult&gt;</see> 
    /// that contains the elements from the input sequence that are supported by the type <typeparamref name="TResult"/>.
    /// </returns>
    public static IEntityQuery<TResult> OfType<TResult>(this ITypedEntityQuery source) {
      // The result of OfType has to be an entity query for this cast to succeed.
      return (IEntityQuery<TResult>)(source as IQueryable).OfType<TResult>();
    }

    /// <summary>
    /// Sorts the elements of a sequence in ascending order according to a key.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of <see cref="IQueryable{TSource}">IQueryable&lt;TSource&gt;</see>.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by the function represented by keySelector.</typeparam>
    /// <param name="source">A sequence of values to order.</param>
    /// <param name="keySelector">An expression describing a function to extract a key from an element.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> whose elements are
    /// sorted according to a key.
    /// </returns>
    public static IEntityQuery<TSource> OrderBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).OrderBy(keySelector);
    }

    /// <summary>
    /// Sorts the elements of a sequence in ascending order by using a specified comparer.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by the function represented by keySelector.</typeparam>
    /// <param name="source">A sequence of values to order.</param>
    /// <param name="keySelector">An expression describing a function to extract a key from an element.</param>
    /// <param name="comparer">An <see cref="IComparer{T}">IComparer&lt;T&gt;</see> to compare keys.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> whose elements are
    /// sorted according to a key.
    /// </returns>
    public static IEntityQuery<TSource> OrderBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).OrderBy(keySelector, comparer);
    }

    /// <summary>
    /// Sorts the elements of a sequence in descending order according to a key.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by the function represented by keySelector.</typeparam>
    /// <param name="source">A sequence of values to order.</param>
    /// <param name="keySelector">An expression describing a function to extract a key from an element.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> whose elements are
    /// sorted in descending order according to a key.
    /// </returns>
    public static IEntityQuery<TSource> OrderByDescending<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).OrderByDescending(keySelector);
    }

    /// <summary>
    /// Sorts the elements of a sequence in descending order by using a specified comparer.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by the function represented by keySelector.</typeparam>
    /// <param name="source">A sequence of values to order.</param>
    /// <param name="keySelector">An expression describing a function to extract a key from an element.</param>
    /// <param name="comparer">An <see cref="IComparer{T}">IComparer&lt;T&gt;</see> to compare keys.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> whose elements are
    /// sorted in descending order according to a key.
    /// </returns>
    public static IEntityQuery<TSource> OrderByDescending<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).OrderByDescending(keySelector, comparer);
    }

    /// <summary>
    /// Sorts the elements of a sequence in ascending order according to the specified series of <see cref="Dynamic.ISortSelector">ISortSelector</see>s.
    /// </summary>
    /// <remarks>
    /// This method is different from the standard <see cref="System.Linq">LINQ query</see> extension 
    /// in that it can be called with a list of columns ( in the <see cref="Dynamic.PropertyPath">PropertyPath's</see> provided by the 
    /// <see cref="ISortSelector">ISortSelector</see>s), 
    /// and that it can be called with  <see cref="ISortSelector">ISortSelector</see> based on n <see cref="Dynamic.PropertyPath">PropertyPath</see>s.
    /// </remarks>
    /// <param name="source">The source query</param>
    /// <param name="selector">An <see cref="ISortSelector">ISortSelector</see>.</param>
    /// <returns>
    /// An <see cref="ITypedEntityQuery">ITypedEntityQuery</see> whose elements are
    /// sorted in ascending order according to selected properties.
    /// </returns>
    public static ITypedEntityQuery OrderBySelector(this ITypedEntityQuery source, ISortSelector selector) {
      // The untyped selector-based sort goes through the non-generic IQueryable.
      return (ITypedEntityQuery)((IQueryable)source).OrderBySelector(selector);
    }

    /// <summary>
    /// Sorts the elements of a sequence in ascending order according to the specified <see cref="Dynamic.ISortSelector">ISortSelector</see>s.
    /// </summary>
    /// <remarks>
    /// This method is different from the standard <see cref="System.Linq">LINQ query</see> extension in that it can be called with 
    ///  a list of columns ( in the <see cref="Dynamic.PropertyPath">PropertyPath's</see> provided by the <see cref="ISortSelector">ISortSelector</see>s), 
    /// and that it can be called with  <see cref="ISortSelector">ISortSelector</see> based on n <see cref="Dynamic.PropertyPath">PropertyPath</see>s.
    /// </remarks>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="selector">An <see cref="ISortSelector">ISortSelector</see>.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery{TSource}</see> whose elements are
    /// sorted in ascending order according to selected properties.
    /// </returns>
    public static IEntityQuery<TSource> OrderBySelector<TSource>(this IEntityQuery<TSource> source, ISortSelector selector) {

      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).OrderBySelector(selector);
    }

    /// <summary>
    /// Performs a subsequent ordering of the elements in a source sequence according
    /// to the specified <see cref="Dynamic.ISortSelector">ISortSelector</see>, in ascending order, by using a specified comparer.
    /// </summary>
    /// <remarks>
    /// This method is different from the standard <see cref="System.Linq">LINQ query</see> extension in that it can be called with 
    ///  a list of columns ( in the <see cref="Dynamic.PropertyPath">PropertyPath's</see> provided by the <see cref="ISortSelector">ISortSelector</see>s), 
    /// and that it can be called with  <see cref="ISortSelector">ISortSelector</see> based on n <see cref="Dynamic.PropertyPath">PropertyPath</see>s.
    /// </remarks>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="selector">An <see cref="ISortSelector">ISortSelector</see> object defined on the source query.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{T}">IEntityQuery&lt;T&gt;</see> whose elements are sorted according to the specified
    /// <see cref="Dynamic.ISortSelector">ISortSelector</see>.
    /// </returns>
    public static IEntityQuery<TSource> ThenBySelector<TSource>(this IEntityQuery<TSource> source, ISortSelector selector) {
      // ThenBySelector treats the source as an ordered queryable, so it is meant to follow an
      // OrderBy-style call.
      return (IEntityQuery<TSource>)((IOrderedQueryable<TSource>)source).ThenBySelector(selector);
    }

    /// <summary>
    /// Groups the elements of a sequence according to <see cref="Dynamic.IProjectionSelector">IProjectionSelector</see>s and then selects the elements from each group.
    /// </summary>
    /// <remarks>
    /// This method is different from the standard <see cref="System.Linq">LINQ query</see> extension in that it can be called with 
    ///  a list of columns ( in the <see cref="Dynamic.PropertyPath">PropertyPath's</see> provided by the <see cref="IProjectionSelector">IProjectionSelector</see>s), 
    /// and that it can be called with  <see cref="IProjectionSelector">IProjectionSelector</see> based on n <see cref="Dynamic.PropertyPath">PropertyPath</see>s.
    /// </remarks>
    /// <param name="source">The source query</param>
    /// <param name="keySelector">
    /// An <see cref="IProjectionSelector">IProjectionSelector</see> describing a property path to extract the key for each element.
    /// </param>
    /// <returns></returns>
    public static ITypedEntityQuery GroupBy(this ITypedEntityQuery source, IProjectionSelector keySelector) {
      return (ITypedEntityQuery)((IQueryable)source).GroupBy(keySelector);
    }

    /// <summary>
    /// Groups the elements of a sequence according to <see cref="Dynamic.IProjectionSelector">IProjectionSelector</see>s and then selects the elements from each group.
    /// </summary>
    /// <remarks>
    /// This method is different from the standard <see cref="System.Linq">LINQ query</see> extension in that it can be called with 
    ///  a list of columns ( in the <see cref="Dynamic.PropertyPath">PropertyPath's</see> provided by the <see cref="IProjectionSelector">IProjectionSelector</see>s), 
    /// and that it can be called with  <see cref="IProjectionSelector">IProjectionSelector</see> based on n <see cref="Dynamic.PropertyPath">PropertyPath</see>s.
    /// </remarks>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>    
    /// <param name="source">The source query</param>
    /// <param name="keySelector">
    /// A <see cref="IProjectionSelector">IProjectionSelector</see> describing a property path(s) to extract the key for each element.
    /// </param>
    /// <returns></returns>
    public static ITypedEntityQuery GroupBy<TSource>(this IEntityQuery<TSource> source, IProjectionSelector keySelector) {
      return (ITypedEntityQuery)((IQueryable<TSource>)source).GroupBy(keySelector);
    }

    /// <summary>
    /// Groups the elements of a sequence according to <see cref="Dynamic.IProjectionSelector">IProjectionSelector</see>s and then selects a subset of the elements from each group.
    /// </summary>
    /// <remarks>
    /// This method is different from the standard <see cref="System.Linq">LINQ query</see> extension in that it can be called with 
    ///  a list of columns ( in the <see cref="Dynamic.PropertyPath">PropertyPath's</see> provided by the <see cref="IProjectionSelector">IProjectionSelector</see>s), 
    /// and that it can be called with  <see cref="IProjectionSelector">IProjectionSelector</see> based on n <see cref="Dynamic.PropertyPath">PropertyPath</see>s. 
    /// This method will execute immediately and not return a delayed execution deferred query.
    /// </remarks>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="keySelector">
    /// A <see cref="IProjectionSelector">IProjectionSelector</see> describing a property path(s) to extract the key for each element.
    /// </param>
    /// <param name="elementSelector">
    /// A <see cref="IProjectionSelector">IProjectionSelector</see> describing a property path(s) to map each source element to an element
    /// in the IGrouping.
    /// </param>
    /// <returns></returns>
    public static ITypedEntityQuery GroupBy<TSource>(this IEntityQuery<TSource> source, IProjectionSelector keySelector, IProjectionSelector elementSelector) {
      return (ITypedEntityQuery)((IQueryable<TSource>)source).GroupBy(keySelector, elementSelector);
    }

    /// <summary>
    /// Groups the elements of a sequence according to specified keys.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <param name="source">A sequence whose elements to group.</param>
    /// <param name="keySelector">An expression describing a function to extract the key for each element.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{T}">IEntityQuery&lt;T&gt;</see> in which the elements are projected into <see cref="System.Linq.IGrouping{TKey, TSource}">IGrouping&lt;TKey, TSource&gt;</see>s
    /// and arranged according to a keySelector and comparer functions.
    /// </returns>
    public static IEntityQuery<IGrouping<TKey, TSource>> GroupBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      return (IEntityQuery<IGrouping<TKey, TSource>>)((IQueryable<TSource>)source).GroupBy(keySelector);
    }

    /// <summary>
    /// Groups the elements of a sequence according to a specified key 
    /// selector function and projects the selected elements for each group.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <typeparam name="TElement">The type of the result element values.</typeparam>     
    /// <param name="source">A sequence whose elements to group.</param>
    /// <param name="keySelector">An expression describing a function to extract the key for each element.</param>
    /// <param name="elementSelector">An expression describing a function to map each source element to an element
    /// in the <see cref="IGrouping{TKey, TElement}">IGrouping&lt;TKey, TElement&gt;</see>.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{IGrouping{TKey, TElement}}">IEntityQuery&lt;IGrouping&lt;TKey, TElement&gt;&gt;</see>
    /// in which the elements are projected into IGroupings and arranged according to
    /// a key selector, element selector and comparer.
    /// </returns>
    public static IEntityQuery<IGrouping<TKey, TElement>> GroupBy<TSource, TKey, TElement>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, Expression<Func<TSource, TElement>> elementSelector) {
      return (IEntityQuery<IGrouping<TKey, TElement>>)((IQueryable<TSource>)source).GroupBy(keySelector, elementSelector);
    }

    /// <summary>
    /// Groups the elements of a sequence according to a specified key 
    /// selector function and creates a result value from each group and its key.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <typeparam name="TResult">The type of the result value returned by resultSelector.</typeparam>
    /// <param name="source">A sequence whose elements to group.</param>
    /// <param name="keySelector">An expression describing a function to extract the key for each element.</param>
    /// <param name="resultSelector">
    /// An expression describing a function to create a result value from each group.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TResult}">IEntityQuery&lt;TResult&gt;</see> in
    /// which each <see cref="IGrouping{TKey, TElement}">IGrouping&lt;TKey, TElement&gt;</see>
    /// object represents the elements in the source sequence that have a key value equal to the 
    /// key of that grouping and are projected through the resultSelector function.
    /// </returns>
    public static IEntityQuery<TResult> GroupBy<TSource, TKey, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, Expression<Func<TKey, IEnumerable<TSource>, TResult>> resultSelector) {
      return (IEntityQuery<TResult>)((IQueryable<TSource>)source).GroupBy(keySelector, resultSelector);
    }

    /// <summary>
    /// Groups the elements of a sequence according to a specified key 
    /// selector function and creates a result value from each group and its key.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <typeparam name="TElement">The type of the elements returned by the element selector.</typeparam>
    /// <typeparam name="TResult">The type of the result value returned by resultSelector.</typeparam>
    /// <param name="source">A sequence whose elements to group.</param>
    /// <param name="keySelector">An expression describing a function to extract the key for each element.</param>
    /// <param name="elementSelector">
    /// An expression describing a function to map each source element to an element
    /// in an <see cref="IGrouping{TKey, TElement}">IGrouping&lt;TKey, TElement&gt;</see>.
    /// </param>
    /// <param name="resultSelector">
    /// An expression describing a function to create a result value from each group.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TResult}">IEntityQuery&lt;TResult&gt;</see> in
    /// which each <see cref="IGrouping{TKey, TElement}">IGrouping&lt;TKey, TElement&gt;</see>
    /// object represents a collection of objects of type TElement and 
    /// a key and is projected through the resultSelector function.
    /// </returns>
    public static IEntityQuery<TResult> GroupBy<TSource, TKey, TElement, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, Expression<Func<TSource, TElement>> elementSelector, Expression<Func<TKey, IEnumerable<TElement>, TResult>> resultSelector) {
      return (IEntityQuery<TResult>)((IQueryable<TSource>)source).GroupBy(keySelector, elementSelector, resultSelector);
    }

    /// <summary>
    /// Projects each element of a sequence into a new form.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TResult">The type of the value returned by selector.</typeparam>
    /// <param name="source">A sequence of values to invoke a transform function on.</param>
    /// <param name="selector">
    /// An expression describing a transform function to apply to each source element; the second parameter of
    /// the function represents the index of the source element.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TResult}">IEntityQuery&lt;TResult&gt;</see> whose elements
    /// are the result of invoking a transform function on each element of source.
    /// </returns>
    public static IEntityQuery<TResult> Select<TSource, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, Int32, TResult>> selector) {
      return (IEntityQuery<TResult>)((IQueryable<TSource>)source).Select(selector);
    }

    /// <summary>
    /// Projects each element of a sequence into a new form.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TResult">The type of the value returned by selector.</typeparam>
    /// <param name="source">A sequence of values to invoke a transform function on.</param>
    /// <param name="selector">
    /// An expression describing a transform function to apply to each element.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TResult}">IEntityQuery&lt;TResult&gt;</see> whose elements
    /// are the result of invoking a transform function on each element of source.
    /// </returns>
    public static IEntityQuery<TResult> Select<TSource, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, TResult>> selector) {
      return (IEntityQuery<TResult>)((IQueryable<TSource>)source).Select(selector);
    }

    /// <summary>
    /// Projects an <see cref="ITypedEntityQuery">ITypedEntityQuery</see> based upon a series of <see cref="Dynamic.IProjectionSelector">IProjectionSelector</see>s. 
    /// </summary>
    /// <remarks>
    /// This method is different from the standard <see cref="System.Linq">LINQ query</see> extension in that it can be called with
    /// a list of columns ( in the <see cref="Dynamic.PropertyPath">PropertyPath's</see> provided by the <see cref="IProjectionSelector">IProjectionSelector</see>s), 
    /// and that it can be called with  <see cref="IProjectionSelector">IProjectionSelector</see> based on n <see cref="Dynamic.PropertyPath">PropertyPath</see>s. 
    /// </remarks> 
    /// <param name="source">The source query</param>
    /// <param name="selector">
    /// A <see cref="IProjectionSelector">IProjectionSelector</see> describing the property path(s) to project into.
    /// </param>
    /// <returns>
    /// A projected <see cref="IEntityQuery{TResult}">IEntityQuery&lt;TResult&gt;</see>
    /// whose elements are defined by the property paths.
    /// </returns>
    public static ITypedEntityQuery Select(this ITypedEntityQuery source, IProjectionSelector selector) {
      return (ITypedEntityQuery)((IQueryable)source).Select(selector);
    }

    /// <summary>
    /// Projects an <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> based upon a series of <see cref="Dynamic.IProjectionSelector">IProjectionSelector</see>s. 
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="selector">
    /// A <see cref="IProjectionSelector">IProjectionSelector</see> describing the property path(s) to project into.
    /// </param>
    /// <returns>
    /// An <see cref="ITypedEntityQuery">ITypedEntityQuery</see>
    /// whose elements are defined by the property paths.
    /// </returns>
    public static ITypedEntityQuery Select<TSource>(this IEntityQuery<TSource> source, IProjectionSelector selector) {
      return (ITypedEntityQuery)((IQueryable<TSource>)source).Select(selector);
    }


    /// <summary>
    /// Projects each element of a sequence based upon a series of <see cref="Dynamic.IProjectionSelector">IProjectionSelector</see>s and concatenates 
    /// the resulting sequences into one sequence.
    /// </summary>
    /// <remarks>
    /// This method is different from the standard <see cref="System.Linq">LINQ query</see> extension in that it can be called with
    /// a list of columns ( in the <see cref="Dynamic.PropertyPath">PropertyPath's</see> provided by the <see cref="IProjectionSelector">IProjectionSelector</see>s), 
    /// and that it can be called with  <see cref="IProjectionSelector">IProjectionSelector</see> based on n 
    /// <see cref="Dynamic.PropertyPath">PropertyPath</see>s. 
    /// </remarks> 
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>    
    /// <param name="source">The source query</param>
    /// <param name="selector">
    ///  A <see cref="IProjectionSelector">IProjectionSelector</see> describing a property path(s) to project into.
    /// </param>
    /// <returns>
    /// An <see cref="ITypedEntityQuery">ITypedEntityQuery</see>
    /// whose elements are the result of invoking a one-to-many transform function on each element
    /// of the input sequence.
    /// </returns>
    public static ITypedEntityQuery SelectMany(this ITypedEntityQuery source, IProjectionSelector selector) {
      return (ITypedEntityQuery)((IQueryable)source).SelectMany(selector);
    }

    /// <summary>
    /// Projects each element of a sequence based upon a series of <see cref="Dynamic.IProjectionSelector">IProjectionSelector</see>s and concatenates 
    /// the resulting sequences into one sequence.
    /// </summary>
    /// <remarks>
    /// This method is different from the standard <see cref="System.Linq">LINQ query</see> extension in that it can be called with
    /// a list of columns ( in the <see cref="Dynamic.PropertyPath">PropertyPath's</see> provided by the <see cref="IProjectionSelector">IProjectionSelector</see>s), 
    /// and that it can be called with  <see cref="IProjectionSelector">IProjectionSelector</see> based on n 
    /// <see cref="Dynamic.PropertyPath">PropertyPath</see>s. 
    /// </remarks> 
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="selector">  
    /// A <see cref="IProjectionSelector">IProjectionSelector</see> describing a property path(s) to project into.
    /// </param>
    /// <returns>
    /// An <see cref="ITypedEntityQuery">ITypedEntityQuery</see>> 
    /// whose elements are the result of invoking a one-to-many transform function on each element
    /// of the input sequence.
    /// </returns>
    public static ITypedEntityQuery SelectMany<TSource>(this IEntityQuery<TSource> source, IProjectionSelector selector) {
      return (ITypedEntityQuery)((IQueryable<TSource>)source).SelectMany(selector);
    }

    /// <summary>
    /// Projects each element of a sequence to an <see cref="System.Collections.Generic.IEnumerable{T}">IEnumerable&lt;T&gt;</see>
    /// and combines the resulting sequences into one sequence.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TResult">The type of the elements of the sequence returned by selector.</typeparam>
    /// <param name="source">A sequence of values to project.</param>
    /// <param name="selector">
    /// A transform function to apply to each element.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TResult}">IEntityQuery&lt;TResult&gt;</see>
    /// whose elements are the result of invoking a one-to-many transform function
    /// on each element of the input sequence.
    /// </returns>
    public static IEntityQuery<TResult> SelectMany<TSource, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, IEnumerable<TResult>>> selector) {
      return (IEntityQuery<TResult>)((IQueryable<TSource>)source).SelectMany(selector);
    }

    /// <summary>
    /// Projects each element of a sequence to an <see cref="System.Collections.Generic.IEnumerable{T}">IEnumerable&lt;T&gt;</see>
    /// and combines the resulting sequences into one sequence.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TResult">The type of the elements of the sequence returned by selector.</typeparam>
    /// <param name="source">A sequence of values to project.</param>
    /// <param name="selector">
    /// An expression describing a transform function to apply to each element; 
    /// the second parameter of the function represents the index of the source element.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TResult}">IEntityQuery&lt;TResult&gt;</see>
    /// whose elements are the result of invoking a one-to-many transform function
    /// on each element of the input sequence.
    /// </returns>
    public static IEntityQuery<TResult> SelectMany<TSource, TResult>(this IEntityQuery<TSource> source, Expression<Func<TSource, Int32, IEnumerable<TResult>>> selector) {
      return (IEntityQuery<TResult>)((IQueryable<TSource>)source).SelectMany(selector);
    }

    /// <summary>
    /// Bypasses a specified number of elements in a sequence and then returns the remaining elements.
    /// </summary>
    /// <remarks>
    /// When called on an unordered query, items will be skipped arbitrarily.  It is advisable to sort well-ordered fields in
    /// a query when calling this or <see cref="To.EntityQueryExtensions.Take{TSource}(IEntityQuery{TSource}, Int32)">Take</see> to know
    /// which items will be skipped.
    /// </remarks>
    /// <param name="source">The source query</param>
    /// <param name="count">The number of elements to skip before returning the remaining elements. Also see <see cref="To.EntityQueryExtensions.Take{TSource}(IEntityQuery{TSource}, Int32)">ITypedEntityQuery.Take</see>.</param>
    /// <returns> 
    /// An <see cref="ITypedEntityQuery">ITypedEntityQuery</see> that contains elements
    ///  that occur after the specified index in the input sequence.
    /// </returns>
    public static ITypedEntityQuery Skip(this ITypedEntityQuery source, Int32 count) {
      // The Skip result is cast to the concrete EntityQuery.
      return (EntityQuery)((IQueryable)source).Skip(count);
    }

    /// <summary>
    /// Bypasses a specified number of elements in a sequence and then returns the remaining elements.
    /// </summary>
    /// <remarks>
    /// When called on an unordered query, items will be skipped arbitrarily.  It is advisable to sort well-ordered fields in
    /// a query when calling this or <see cref="To.EntityQueryExtensions.Take{TSource}(IEntityQuery{TSource}, Int32)">Take</see> to know
    /// which items will be skipped.
    /// </remarks>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="count">The number of elements to skip before returning the remaining elements. Also see <see cref="To.EntityQueryExtensions.Take{TSource}(IEntityQuery{TSource}, Int32)">ITypedEntityQuery.Take</see>.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> 
    /// that contains elements that occur after the specified index in the input sequence.
    /// </returns>
    public static IEntityQuery<TSource> Skip<TSource>(this IEntityQuery<TSource> source, Int32 count) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).Skip(count);
    }

    /// <summary>
    /// Bypasses elements in a sequence as long as a specified condition is true and then returns the remaining elements.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam> 
    /// <param name="source">The query to filter.</param>
    /// <param name="predicate">
    /// A function to test each element for a condition.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>
    /// that contains the elements from the input sequence starting at the first element in the linear series that does
    /// not pass the test specified by predicate.
    /// </returns>
    public static IEntityQuery<TSource> SkipWhile<TSource>(this IEntityQuery<TSource> source, Expression<Func<TSource, Boolean>> predicate) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).SkipWhile(predicate);
    }

    /// <summary>
    /// Bypasses elements in a sequence as long as a specified condition is true and then returns the remaining elements.
    /// The element's index is used in the logic of the predicate function.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">The query to filter.</param>
    /// <param name="predicate">
    /// A function to test each element for a condition; the second parameter of the function
    /// represents the index of the source element.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> that contains the elements 
    /// from the input sequence starting at the first element in the linear series that does not pass
    /// the test specified by predicate.
    /// </returns>
    public static IEntityQuery<TSource> SkipWhile<TSource>(this IEntityQuery<TSource> source, Expression<Func<TSource, Int32, Boolean>> predicate) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).SkipWhile(predicate);
    }

    /// <summary>
    /// Returns a specified number of contiguous elements from the start of a sequence.
    /// </summary>
    /// <remarks>
    /// When called on an unordered query, items will be taken arbitrarily.  It is advisable to sort well-ordered fields in
    /// a query when calling this or <see cref="To.EntityQueryExtensions.Skip{TSource}(IEntityQuery{TSource}, Int32)">Skip</see> to know
    /// which items will be taken.
    /// </remarks>
    /// <param name="source">The source query</param>
    /// <param name="count">The number of elements to return. Also see <see cref="To.EntityQueryExtensions.Skip{TSource}(IEntityQuery{TSource}, Int32)">ITypedEntityQuery.Skip</see>.</param>
    /// <returns>
    /// An <see cref="ITypedEntityQuery">ITypedEntityQuery</see> 
    /// that contains elements that occur after the specified index in the input sequence.
    /// </returns>
    public static ITypedEntityQuery Take(this ITypedEntityQuery source, Int32 count) {
      // The Take result is cast to the concrete EntityQuery.
      return (EntityQuery)((IQueryable)source).Take(count);
    }

    /// <summary>
    /// Returns a specified number of contiguous elements from the start of a sequence.
    /// </summary>
    /// <remarks>
    /// When called on an unordered query, items will be taken arbitrarily.  It is advisable to sort well-ordered fields in
    /// a query when calling this or <see cref="To.EntityQueryExtensions.Skip{TSource}(IEntityQuery{TSource}, Int32)">Skip</see> to know
    /// which items will be taken.
    /// </remarks> 
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="count">The number of elements to return. Also see <see cref="To.EntityQueryExtensions.Skip{TSource}(IEntityQuery{TSource}, Int32)">ITypedEntityQuery.Skip</see>. 
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> 
    /// that contains the specified number of elements from the start of the input sequence.
    /// </returns>
    public static IEntityQuery<TSource> Take<TSource>(this IEntityQuery<TSource> source, Int32 count) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).Take(count);
    }

    /// <summary>
    /// Returns elements from a sequence as long as a specified condition is true.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">The query to filter.</param>
    /// <param name="predicate">A function to test each element for a condition.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> 
    /// that contains the elements from the input sequence that occur before the element at
    /// which the test no longer passes.
    /// </returns>
    public static IEntityQuery<TSource> TakeWhile<TSource>(this IEntityQuery<TSource> source, Expression<Func<TSource, Boolean>> predicate) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).TakeWhile(predicate);
    }

    /// <summary>
    /// Returns elements from a sequence as long as a specified condition is true. 
    /// The element's index is used in the logic of the predicate function.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">The query to filter.</param>
    /// <param name="predicate">
    /// An expression describing a function to test each element for a condition; the second parameter of the
    /// function represents the index of the source element.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>
    /// that contains elements from the input sequence that occur before the element at
    /// which the test no longer passes.
    /// </returns>
    public static IEntityQuery<TSource> TakeWhile<TSource>(this IEntityQuery<TSource> source, Expression<Func<TSource, Int32, Boolean>> predicate) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).TakeWhile(predicate);
    }

    /// <summary>
    /// Performs a subsequent ordering of the elements in a source sequence according
    /// to a key, in ascending order, by using the default comparer.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="keySelector">An expression describing a function to extract a key from each element.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{T}">IEntityQuery&lt;T&gt;</see> whose elements are sorted according to a key.
    /// </returns> 
    public static IEntityQuery<TSource> ThenBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      // ThenBy treats the source as an IOrderedQueryable, so it belongs after OrderBy or
      // OrderByDescending.
      return (IEntityQuery<TSource>)((IOrderedQueryable<TSource>)source).ThenBy(keySelector);
    }

    /// <summary>
    /// Performs a subsequent ordering of the elements in a source sequence according
    /// to a key, in ascending order, by using a specified comparer.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="keySelector">An expression describing a function to extract a key from each element.</param>
    /// <param name="comparer">An <see cref="IComparer{T}">IComparer&lt;T&gt;</see> to compare keys.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> whose elements are sorted according to a key.
    /// </returns>
    public static IEntityQuery<TSource> ThenBy<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer) {
      return (IEntityQuery<TSource>)((IOrderedQueryable<TSource>)source).ThenBy(keySelector, comparer);
    }

    /// <summary>
    /// Performs a subsequent ordering of the elements in a source sequence according
    /// to a key, in descending order, by using the default comparer.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="keySelector">An expression describing a function to extract a key from each element.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> whose elements are sorted in descending 
    /// order according to a key.
    /// </returns>    
    public static IEntityQuery<TSource> ThenByDescending<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector) {
      return (IEntityQuery<TSource>)((IOrderedQueryable<TSource>)source).ThenByDescending(keySelector);
    }

    /// <summary>
    /// Performs a subsequent ordering of the elements in a source sequence according
    /// to a key, in descending order, by using the specified comparer.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>.</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector.</typeparam>
    /// <param name="source">The source query</param>
    /// <param name="keySelector">An expression describing a function to extract a key from each element.</param>
    /// <param name="comparer">An <see cref="IComparer{T}">IComparer&lt;T&gt;</see> to compare keys.</param>
    /// <returns></returns>
    public static IEntityQuery<TSource> ThenByDescending<TSource, TKey>(this IEntityQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer) {
      return (IEntityQuery<TSource>)((IOrderedQueryable<TSource>)source).ThenByDescending(keySelector, comparer);
    }

    /// <summary>
    /// Produces the set union of two sequences... That is, returns a query whose elements that have 
    /// been through the union of elements from both input sequences.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of the input sequences.</typeparam>
    /// <param name="source1">
    /// The <see cref="ITypedEntityQuery">ITypedEntityQuery</see> that, combined
    /// with a distinct set of elements from <paramref name="source2"/> will be returned.
    /// </param>
    /// <param name="source2">
    /// The <see cref="System.Collections.Generic.IEnumerable{TSource}">IEnumerable&lt;TSource&gt;</see>
    /// that, combined with a distinct set of elements from
    /// <paramref name="source1"/> will be returned.  Note this parameter must also be an IEntityQuery.&lt; TSource&gt;
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>
    /// that contains the elements from both input sequences, excluding duplicates.
    /// </returns>
    public static IEntityQuery<TSource> Union<TSource>(this IEntityQuery<TSource> source1, IEnumerable<TSource> source2) {
      // Union has the same rule: the second sequence must be an entity query as well.
      var source2b = source2 as IEntityQuery<TSource>;
      if (source2b == null) throw new InvalidOperationException("'a.Union(b)' where a is IEntityQuery<TSource> requires that 'b' also implement IEntityQuery<TSource>");
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source1).Union(source2b);
    }

    /// <summary>
    /// Produces the set union of two sequences by using a specifieds <see cref="System.Collections.Generic.IEqualityComparer{T}">IEqualityComparer&lt;T&gt;</see>.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of the input sequences.</typeparam>
    /// <param name="source1">
    /// The <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> that, combined
    /// with a distinct set of elements from <paramref name="source1"/> will be returned.
    /// </param>
    /// <param name="source2">
    /// The sequence whose elements that, combined with a distinct set of elements from
    /// <paramref name="source1"/> will be returned.
    /// </param>
    /// <param name="comparer">An <see cref="System.Collections.Generic.IEqualityComparer{TSource}">IEqualityComparer&lt;TSource&gt;</see> to compare values.</param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see>
    /// that contains the elements from both input sequences, excluding duplicates.
    /// </returns>
    public static IEntityQuery<TSource> Union<TSource>(this IEntityQuery<TSource> source1, IEnumerable<TSource> source2, IEqualityComparer<TSource> comparer) {
      // In the comparer overload, the second sequence is passed through without the entity query
      // check.
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source1).Union(source2, comparer);
    }

    /// <summary>
    /// Returns a filtered query that contains elements from the input query that satisfy the condition specified by a predicate.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source1">An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;T&gt;</see> 
    /// to filter.</param>
    /// <param name="predicate">
    /// An expression describing a function to test each element for a condition; the
    /// second parameter of the function represents the index of the source element.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> 
    /// that contains elements from the input sequence that satisfy the condition.
    /// </returns>
    public static IEntityQuery<TSource> Where<TSource>(this IEntityQuery<TSource> source1, Expression<Func<TSource, Int32, Boolean>> predicate) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source1).Where(predicate);
    }

    /// <summary>
    /// Returns a filtered query that contains elements from the input query that satisfy the condition specified by a predicate.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source1">An <see cref="IEntityQuery{T}">IEntityQuery&lt;T&gt;</see> to filter.</param>
    /// <param name="predicate">
    /// An expression describing a function to test each element for a condition.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> 
    /// that contains elements from the input sequence that satisfy the condition.
    /// </returns>
    public static IEntityQuery<TSource> Where<TSource>(this IEntityQuery<TSource> source1, Expression<Func<TSource, Boolean>> predicate) {
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source1).Where(predicate);
    }

   /// <summary>
   /// Returns a filtered query that contains elements from the input query that satisfy the condition specified by a <see cref="Dynamic.IPredicateDescription">IPredicateDescription</see>.
   /// </summary>
   /// <param name="source">The <see cref="ITypedEntityQuery">ITypedEntityQuery</see> to filter.</param>
   /// <param name="predicateDescription">
   /// The <see cref="Dynamic.IPredicateDescription">IPredicateDescription</see> to apply to this query.
   /// </param>
   /// <returns>
    /// An <see cref="ITypedEntityQuery">ITypedEntityQuery</see> 
    /// that contains elements from the input sequence that satisfy the condition.
   /// </returns>
    public static ITypedEntityQuery Where(this ITypedEntityQuery source, IPredicateDescription predicateDescription) {
      // The filtered result is cast to the concrete EntityQuery.
      return (EntityQuery)((IQueryable)source).Where(predicateDescription);
    }

    /// <summary>
    /// Returns a filtered query that contains elements from the input query that satisfy the condition specified by a <see cref="Dynamic.IPredicateDescription">IPredicateDescription</see>.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">The <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> to filter.</param>
    /// <param name="predicateDescription">
    /// The <see cref="Dynamic.IPredicateDescription">IPredicateDescription</see> to apply to this query.
    /// </param>
    /// <returns>
    /// An <see cref="IEntityQuery{TSource}">IEntityQuery&lt;TSource&gt;</see> 
    /// that contains elements from the input sequence that satisfy the condition.
    /// </returns>
	public static IEntityQuery<TSource> Where<TSource>(this IEntityQuery<TSource> source, IPredicateDescription predicateDescription) {
      // The predicate description is first turned into a typed predicate for TSource and then
      // applied with the standard Where.
      return (IEntityQuery<TSource>)((IQueryable<TSource>)source).Where(predicateDescription.ToPredicate<TSource>());		                              
	}    

    /// <summary>
    /// Turns any IEntity into an EntityQuery;
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static EntityQuery<T> ToQuery<T>(this T entity) where T:class, IEntity {
      // The query is built from the entity's key, so it matches that entity by key rather than by
      // reference.
      var entityAspect = EntityAspect.Wrap(entity);
      var query = EntityQueryBuilder.BuildQuery(new EntityKey[] { entityAspect.EntityKey});
      // The new query is bound to the manager the entity belongs to.
      query.EntityManager = entityAspect.InternalEntityManager;
      return CastToTypedQuery<T>(query);
    }

    /// <summary>
    /// Turns any IEnumerable&lt;IEntity&gt; into an EntityQuery containing all of the entities in the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="entities"></param>
    /// <returns></returns>
    public static EntityQuery<T> ToQuery<T>(this IEnumerable<T> entities) where T : class, IEntity {
      // An empty sequence is rejected before any query is built.
      if (!entities.Any()) throw new ArgumentOutOfRangeException("An empty list is not a valid argument to the ToQuery method");
      var entityAspects = EntityAspect.WrapAll(entities);
      // One key is collected per entity, and the query is built over all of those keys.
      var query = EntityQueryBuilder.BuildQuery(entityAspects.Select(e => e.EntityKey));
      if (entityAspects.Any()) {
        // Only the first entity's manager is bound to the query.
        query.EntityManager = entityAspects.First().InternalEntityManager;
      }
      return CastToTypedQuery<T>(query);
    }

    /// <summary>
    /// Turns a List&lt;IEntity&gt; into an EntityQuery containing all of the entities in the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="entities"></param>
    /// <returns></returns>
    public static EntityQuery<T> ToQuery<T>(this List<T> entities) where T : class, IEntity {
      // The list is passed on as a plain sequence to the IEnumerable overload.
      return ToQuery(entities.AsEnumerable());
    }

    /// <summary>
    /// Turns a RelatedEntityList&lt;IEntity&gt; into an EntityQuery containing all of the entities in the list.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="entities"></param>
    /// <returns></returns>
    public static EntityQuery<T> ToQuery<T>(this RelatedEntityList<T> entities) where T : class, IEntity {
      // The list is passed on as a plain sequence to the IEnumerable overload.
      return ToQuery(entities.AsEnumerable());
    }

    /// <summary>
    /// This returns the query unchanged when it is already an EntityQuery&lt;T&gt;. Otherwise it
    /// narrows the query with OfType&lt;T&gt; and casts the result.
    /// </summary>
    internal static EntityQuery<T> CastToTypedQuery<T>(ITypedEntityQuery query) where T : class{
      var typedQuery = query as EntityQuery<T>;
      if (typedQuery != null ) {
        return typedQuery;
      } else {
        // OfType keeps only the elements that are T, which also produces a typed query from an
        // untyped one.
        IQueryable<T> q = (query as IQueryable).OfType<T>();
        return (EntityQuery<T>)q;
      }    
    }

    


    #region Scalar Query Support 

    /// <summary>
    /// Converts a typed query to a scalar format for asynchronous execution.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="query"></param>
    /// <returns></returns>
    public static IEntityScalarQuery<T> AsScalarAsync<T>(this IEntityQuery<T> query) {
      // The source must be a concrete EntityQuery<T>.
      return new EntityScalarQuery<T>((EntityQuery<T>)query);
    }

    /// <summary>
    /// Converts an untyped query to a scalar format for asynchronous execution.
    /// </summary>
    /// <returns></returns>
    public static IEntityScalarQuery AsScalarAsync(this ITypedEntityQuery query) {
      // The query's element type is known only at run time, so the generic scalar query type is
      // closed over it by reflection.
      var eq = (EntityQuery)query;
      var t = typeof(EntityScalarQuery<>);
      var genericTypes = new Type[] { eq.ElementType };
      // For example, an element type of Customer constructs EntityScalarQuery<Customer>, with the
      // query passed as its constructor argument.
      dynamic od = TypeFns.ConstructGenericInstance(t, genericTypes, new Object[] { eq  });
      return (IEntityScalarQuery)od;

    }

    
    #endregion


    #region Private and internal methods
   
    /// <summary>
    /// Managers are chosen in this order: the query's own manager, then a new server manager when
    /// running on the server, then the default manager.
    /// </summary>
    private static EntityManager GetEntityManager(IEntityQuery query) {
      var entityManager = query.EntityManager;
      if (entityManager == null) {
        if (FensaFenApplication.IsExecutingOnServer) {
          // On the server, a new server EntityManager is created on each call that reaches this
          // line.
          return EntityManager.ThreadLocalEntityServer.CreateServerEntityManager(null);
        } else {
          return EntityManager.DefaultManager;
        }          
      } else {
        return entityManager;
      }
    }

    /// <summary>
    /// The types must match exactly, so a subclass or base type also throws.
    /// </summary>
    internal static void CheckElementTypeCompatibility(Type elementType, Type instanceType) {
      if (elementType != instanceType) {
        String msg = String.Format("The ElementType of this query '{0}' does not match the InstanceType of the specified selector '{1}'.",
          elementType, instanceType);
        throw new Exception(msg);
      }
    }
    #endregion
  } // extension class
} // namespace
