using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Asynchronous scalar operators for entity queries. Each overload picks a Queryable method,
  /// appends a call to it onto the source query's expression tree, wraps the result in an
  /// EntityScalarQuery of the result type and hands it to an entity manager. Untyped overloads work
  /// from source.ElementType at run time. Generic overloads work from their type parameters. The
  /// returned operation completes later, and userCallback is passed through to the manager.
  /// </summary>
  public static class EntityScalarAsyncExtensions {

    /// <summary>
    /// Returns the first element of a sequence.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>async operation </returns>
    public static  EntityScalarQueryOperation First(this IEntityScalarQuery source, Action<EntityScalarQueryOperation> userCallback = null , Object userState = null) {
      // The string in the example type only identifies which Queryable.First overload to use. The
      // lambda is never executed, and source.ElementType is passed as the type to use in place of
      // the example's type argument.
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.First(), source.ElementType);

      return ExecImmediateQueryAsync(source.ElementType, source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the first element of a sequence.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>async operation </returns>
    public static EntityScalarQueryOperation<TResult> First<TResult>(this IEntityScalarQuery<TResult> source, Action<EntityScalarQueryOperation<TResult>> userCallback = null, Object userState = null) {
      // The example lambda only picks the parameterless First overload, already closed over
      // TResult; the expression is never run.
      var method = TypeFns.GetMethodByExample((IQueryable<TResult> s) => s.First());

      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    // First with predcicate

    /// <summary>
    /// Returns the first element of a sequence that satisfies a condition..
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="predicateDescription">Describes a function to test each element for a condition.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>async operation </returns>
    public static EntityScalarQueryOperation First(this IEntityScalarQuery source, IPredicateDescription predicateDescription, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // The predicate's instance type is filled in from the source before it is turned into a
      // lambda. Otherwise a lazily typed predicate would have no element type to build against.
      UpdateInstanceIfNeeded(predicateDescription, source.ElementType);

      // The inner s1.Any() exists only so that the example uses the predicate overload,
      // First(Expression<Func<T, bool>>), instead of the parameterless one. Its meaning on a
      // string is irrelevant because the lambda is never run.
      Expression<Func<IQueryable<String>, String>> param = s => s.First(s1 => s1.Any());
      var method = TypeFns.GetMethodByExample(param, source.ElementType);

      // The real predicate goes in as the second call argument. Its lambda parameter type must
      // equal source.ElementType, or the call build throws.
      return ExecImmediateQueryAsync(source.ElementType, source, method, predicateDescription.ToLambdaExpression(), userCallback, userState);

    }

    /// <summary>
    /// Returns the first element of a sequence that satisfies a condition..
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>async operation </returns>
    public static EntityScalarQueryOperation<TResult> First<TResult>(this IEntityScalarQuery<TResult> source, Expression<Func<TResult, bool>> predicate, Action<EntityScalarQueryOperation<TResult>> userCallback = null, Object userState = null) {

      // The captured predicate only satisfies the example's signature; the MethodInfo is all that
      // is taken from it. The predicate is then passed separately and becomes the actual call
      // argument.
      var method = TypeFns.GetMethodByExample((IQueryable<TResult> s) => s.First(predicate));
      return ExecImmediateQueryAsync(source, method, predicate, userCallback, userState);
    }

    /// <summary>
    /// Returns the first element of a sequence, or a null value if no element is found.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation FirstOrDefault(this IEntityScalarQuery source, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // FirstOrDefault yields the element type's default for an empty result. For entity types
      // that is null, which differs from the null-entity behavior of FirstOrNullEntity.
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.FirstOrDefault(), source.ElementType);

      return ExecImmediateQueryAsync(source.ElementType, source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the first element of a sequence, or a default value if the sequence contains no elements.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation<TSource> FirstOrDefault<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.FirstOrDefault());

      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the first element of a sequence (that satisfies a condition), or a default value if the sequence contains no such element.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="predicateDescription">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation FirstOrDefault(this IEntityScalarQuery source, IPredicateDescription predicateDescription, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      UpdateInstanceIfNeeded(predicateDescription, source.ElementType);

      Expression<Func<IQueryable<String>, String>> param = s => s.FirstOrDefault(s1 => s1.Any());
      var method = TypeFns.GetMethodByExample(param, source.ElementType);

      return ExecImmediateQueryAsync(source.ElementType, source, method, predicateDescription.ToLambdaExpression(), userCallback, userState);
    }

    /// <summary>
    /// Returns the first element of a sequence (that satisfies a condition), or a default value if the sequence contains no such element.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation<TSource> FirstOrDefault<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.FirstOrDefault(predicate));

      return ExecImmediateQueryAsync<TSource>(source, method, predicate, userCallback, userState);
    }

    /// <summary>
    /// Returns the first element of a sequence, or a null reference if no element is found.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation FirstOrNullEntity(this IEntityScalarQuery source, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // The flag is set on the caller's source query itself, before the query is built, so it also
      // stays set on that source object for later use. The call that follows is the same
      // FirstOrDefault as in the plain overload; only this flag differs.
      source.ReturnNullEntity = true;
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.FirstOrDefault(), source.ElementType);

      return ExecImmediateQueryAsync(source.ElementType, source, method, null, userCallback, userState);
    }



    /// <summary>
    /// Returns the first element of a sequence, or a null reference if no element is found.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation<TSource> FirstOrNullEntity<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      // This mutates the source query passed in, not a copy. The flag must be set before execution
      // because the query built next is constructed from this source.
      source.ReturnNullEntity = true;
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.FirstOrDefault());
      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the first element of a sequence, or a null reference if no element is found.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="predicateDescription">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation FirstOrNullEntity(this IEntityScalarQuery source, IPredicateDescription predicateDescription, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // The instance type is filled in before the flag is set and the lambda is built; the two
      // steps do not depend on each other's order. The same FirstOrDefault predicate overload is
      // used as in FirstOrDefault; only the flag changes the outcome.
      UpdateInstanceIfNeeded(predicateDescription, source.ElementType);
      source.ReturnNullEntity = true;

      Expression<Func<IQueryable<String>, String>> param = s => s.FirstOrDefault(s1 => s1.Any());
      var method = TypeFns.GetMethodByExample(param, source.ElementType);

      return ExecImmediateQueryAsync(source.ElementType, source, method, predicateDescription.ToLambdaExpression(),  userCallback, userState);
    }

    /// <summary>
    /// Returns the first element of a sequence (that satisfies a condition), or a null reference if no such element is found.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation<TSource> FirstOrNullEntity<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      ((EntityScalarQuery<TSource>) source).ReturnNullEntity = true;
      // The cast above requires the source to be an EntityScalarQuery<TSource> rather than any
      // implementation of the interface; other implementations throw InvalidCastException.
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.FirstOrDefault(predicate));

      return ExecImmediateQueryAsync<TSource>(source, method, predicate, userCallback, userState);
    }

    /// <summary>
    /// Returns the only element of a sequence, and throws an exception if there is not exactly one element in the sequence.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> queryable element type string</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Single(this IEntityScalarQuery source, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // Single fails when the sequence has zero elements or more than one. The failure appears
      // when the operation executes, not when this method returns.
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.Single(), source.ElementType);

      return ExecImmediateQueryAsync(source.ElementType, source, method, null, userCallback, userState);
    }



    /// <summary>
    /// Returns the only element of a sequence, and throws an exception if there is not exactly one element in the sequence.
    /// </summary>
    /// <param name="source">The sequence to return the single element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> Single<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Single());

      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the only element of a sequence that satisfies a specified condition, and throws an exception if more than one such element exists.
    /// </summary>
    /// <param name="source">The sequence to return the single element of.</param>
    /// <param name="predicateDescription">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Single(this IEntityScalarQuery source, IPredicateDescription predicateDescription, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      UpdateInstanceIfNeeded(predicateDescription, source.ElementType);

      // As with First, s1.Any() only steers the example to the predicate overload of Single.
      Expression<Func<IQueryable<String>, String>> param = s => s.Single(s1 => s1.Any());
      var method = TypeFns.GetMethodByExample(param, source.ElementType);

      return ExecImmediateQueryAsync(source.ElementType, source, method, predicateDescription.ToLambdaExpression(), userCallback, userState);
    }

    /// <summary>
    /// Returns the only element of a sequence that satisfies a specified condition, and throws an exception if more than one such element exists.
    /// </summary>
    /// <param name="source">The sequence to return the single element of.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> Single<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {

      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Single(predicate));
      return ExecImmediateQueryAsync<TSource>(source, method, predicate, userCallback, userState);
    }

    /// <summary>
    /// Returns the only element of a sequence, or a null value if the sequence is empty.
    /// This method throws an exception if there is more than one element in the sequence.
    /// </summary>
    /// <param name="source">The sequence to return the first element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation SingleOrDefault(this IEntityScalarQuery source, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // An empty sequence gives the element type's default. More than one element still fails on
      // execution.
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.SingleOrDefault(), source.ElementType);
      return ExecImmediateQueryAsync(source.ElementType, source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the only element of a sequence, or a default value if the sequence is empty;
    /// this method throws an exception if there is more than one element in the sequence.
    /// </summary>
    /// <param name="source">The sequence to return the single element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> SingleOrDefault<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.SingleOrDefault());

      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the only element of a sequence that satisfies a specified condition or a default value if no such element exists;
    /// this method throws an exception if more than one element satisfies the condition.
    /// </summary>
    /// <param name="source">The sequence to return the single element of.</param>
    /// <param name="predicateDescription">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation SingleOrDefault(this IEntityScalarQuery source, IPredicateDescription predicateDescription, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      UpdateInstanceIfNeeded(predicateDescription, source.ElementType);

      // The example lambda selects SingleOrDefault(Expression<Func<T, bool>>); the real predicate
      // is supplied afterward.
      Expression<Func<IQueryable<String>, String>> param = s => s.SingleOrDefault(s1 => s1.Any());
      var method = TypeFns.GetMethodByExample(param, source.ElementType);

      return ExecImmediateQueryAsync(source.ElementType, source, method, predicateDescription.ToLambdaExpression(),  userCallback, userState);
    }

    /// <summary>
    /// Returns the only element of a sequence that satisfies a specified condition or a default value if no such element exists;
    /// this method throws an exception if more than one element satisfies the condition.
    /// </summary>
    /// <param name="source">The sequence to return the single element of.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> SingleOrDefault<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.SingleOrDefault(predicate));

      return ExecImmediateQueryAsync<TSource>(source, method, predicate, userCallback, userState);
    }


    /// <summary>
    /// Returns the only element of a sequence, or a null reference if the sequence is empty;
    /// this method throws an exception if there is more than one element in the sequence.
    /// </summary>
    /// <param name="source">The sequence to return the single element of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> SingleOrNullEntity<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      ((EntityScalarQuery<TSource>) source).ReturnNullEntity = true;
      // Same underlying call as SingleOrDefault. The ReturnNullEntity flag set on the source is
      // the only difference.
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.SingleOrDefault());

      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the only element of a sequence that satisfies a specified condition or a null value if no such element exists.
    /// This method throws an exception if more than one element satisfies the condition.
    /// </summary>
    /// <param name="source">The sequence to return the single element of.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> SingleOrNullEntity<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      ((EntityScalarQuery<TSource>) source).ReturnNullEntity = true;
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.SingleOrDefault(predicate));

      return ExecImmediateQueryAsync(source, method, predicate, userCallback, userState);
    }

    /// <summary>
    /// Returns a number that represents how many elements in the specified sequence.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to count of string.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    public static EntityScalarQueryOperation<int> Count(this IEntityScalarQuery source, Action<EntityScalarQueryOperation<int>> userCallback = null, Object userState = null) {

      // The result type is fixed at int, so the typed path is used even though the source is
      // untyped.
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.Count(), source.ElementType);
      return ExecImmediateQueryAsync<int>(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns a number that represents how many elements in the specified sequence.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to count of <see cref="TSource"/>.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    public static EntityScalarQueryOperation<int> Count<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<int>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Count());
      return ExecImmediateQueryAsync<int>(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns a number that represents how many elements in the specified sequence satisfy a condition.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to count of string.</param>
    /// <param name="predicateDescription">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation<int> Count(this IEntityScalarQuery source, IPredicateDescription predicateDescription, Action<EntityScalarQueryOperation<int>> userCallback = null, Object userState = null) {
      UpdateInstanceIfNeeded(predicateDescription, source.ElementType);

      // The example returns int to match Count's signature, and s1.Any() only forces the predicate
      // overload.
      Expression<Func<IQueryable<String>, int>> param = s => s.Count(s1 => s1.Any());
      var method = TypeFns.GetMethodByExample(param, source.ElementType);

      return ExecImmediateQueryAsync<int>(source, method, predicateDescription.ToLambdaExpression(), userCallback, userState);
    }

    /// <summary>
    /// Returns a number that represents how many elements in the specified sequence satisfy a condition.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to count of string.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>A task with the result of the async operation.</returns>
    public static EntityScalarQueryOperation<int> Count<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<int>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Count(predicate));
      return ExecImmediateQueryAsync<int>(source, method, predicate, userCallback, userState);
    }

    /// <summary>
    /// Returns a number that represents how many elements in the specified sequence.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to count.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation{Int64}"/> </returns>
    public static EntityScalarQueryOperation<long> LongCount<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<long>> userCallback = null, Object userState = null) {

      // LongCount returns long, for sequences whose count may exceed int.MaxValue.
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.LongCount());
      return ExecImmediateQueryAsync<long>(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns a number that represents how many elements in the specified sequence satisfy a condition.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to count.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation{Int64}"/> </returns>
    public static EntityScalarQueryOperation<long> LongCount<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<long>> userCallback = null, Object userState = null) {

      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.LongCount(predicate));
      return ExecImmediateQueryAsync<long>(source, method, predicate, userCallback, userState);
    }

    /// <summary>
    /// Returns the minimum value of a sequence.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to min.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Min(this IEntityScalarQuery source, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // Min over the element type itself. The element type must be comparable wherever the query
      // is evaluated.
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.Min(), source.ElementType);

      return ExecImmediateQueryAsync(source.ElementType, source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the minimum value of a sequence.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to min.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> Min<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {

      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Min(), source.ElementType);
      return ExecImmediateQueryAsync<TSource>(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Invokes a transform function on each element of a sequence and returns the minimum value.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to min with a transform function.</param>
    /// <param name="projectionSelector">Provides the projection.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Min(this IEntityScalarQuery source, IProjectionSelector projectionSelector, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // The returned selector must replace the argument, because an obsolete selector is swapped
      // for a new object there.
      projectionSelector = UpdateIfNeeded(projectionSelector, source.ElementType);

      // s1 + "x" only makes a selector with a result type, so that the example picks Min<TSource,
      // TResult>. The two extra type arguments replace the string types: the source element type
      // for TSource and the projection type for TResult.
      Expression<Func<IQueryable<String>, String>> param = s => s.Min(s1 => s1 + "x");
      var method = TypeFns.GetMethodByExample(param, source.ElementType, projectionSelector.ProjectionType);

      // The projection type is the result type here, since Min over a projection returns the
      // projected value. For example, projecting an int property produces an
      // EntityScalarQuery<int>.
      return ExecImmediateQueryAsync(projectionSelector.ProjectionType, source, method, projectionSelector.ToLambdaExpression(null), userCallback, userState);
    }

    /// <summary>
    /// Invokes a transform function on each element of a sequence and returns the minimum value.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to min with a transform function.</param>
    /// <param name="projection">Provides the projection as an expression.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TResult> Min<TSource, TResult>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, TResult>> projection, Action<EntityScalarQueryOperation<TResult>> userCallback = null, Object userState = null) {

      // Min<TSource, TResult> covers any comparable projection type, so the example lambda alone
      // is enough to fix the overload.
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Min(projection));
      return ExecImmediateQueryAsync<TResult>(source, method, projection, userCallback, userState);

    }

    /// <summary>
    /// Returns the maximum value of a sequence.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to max.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Max(this IEntityScalarQuery source, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.Max(), source.ElementType);
      return ExecImmediateQueryAsync(source.ElementType, source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Returns the maximum value of a sequence.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to max.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> Max<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Max());

      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Invokes a transform function on each element of a sequence and returns the maximum value.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to max with a transform function.</param>
    /// <param name="projectionSelector">Provides the projection.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Max(this IEntityScalarQuery source, IProjectionSelector projectionSelector, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      projectionSelector = UpdateIfNeeded(projectionSelector, source.ElementType);

      // The same example construction as Min: the string concatenation only gives the selector a
      // result type, and the real types are substituted from the source and the projection.
      Expression<Func<IQueryable<String>, String>> param = s => s.Max(s1 => s1 + "x");
      var method = TypeFns.GetMethodByExample(param, source.ElementType, projectionSelector.ProjectionType);

      return ExecImmediateQueryAsync(projectionSelector.ProjectionType, source, method, projectionSelector.ToLambdaExpression(null), userCallback, userState);
    }

    /// <summary>
    /// Invokes a transform function on each element of a sequence and returns the maximum value.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to max with a transform function.</param>
    /// <param name="projection">Provides the projection as an expression.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TResult> Max<TSource, TResult>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, TResult>> projection, Action<EntityScalarQueryOperation<TResult>> userCallback = null, Object userState = null) {

      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Max(projection));
      return ExecImmediateQueryAsync<TResult>(source, method, projection, userCallback, userState);

    }

    /// <summary>
    /// Computes the sum of the sequence of Int32 values.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> of Int32 values to calculate the sum of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Sum(this IEntityScalarQuery source, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // Sum is resolved by the argument types of the source expression, not by an example, because
      // Queryable.Sum has a separate overload per numeric type. The cast throws
      // InvalidCastException if the source is not an EntityQuery.
      var method = GetNumericQueryableMethodByName((EntityQuery) source, "Sum");
      return ExecImmediateQueryAsync(source.ElementType, source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Computes the sum of the sequence of Int32 values.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> of Int32 values to calculate the sum of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> Sum<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      var method = GetNumericQueryableMethodByName((EntityQuery) source, "Sum");

      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Computes the sum of the sequence of Int32 values.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> of Int32 values to calculate the sum of.</param>
    /// <param name="projectionSelector">Provides the projection.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Sum(this IEntityScalarQuery source, IProjectionSelector projectionSelector, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      projectionSelector = UpdateIfNeeded(projectionSelector, source.ElementType);
      // The lambda's return type chooses among the Sum selector overloads. For example, a selector
      // returning decimal? resolves to Sum<TSource>(IQueryable<TSource>, Expression<Func<TSource,
      // decimal?>>).
      var method = GetNumericQueryableMethodByName((EntityQuery) source, "Sum", projectionSelector.ToLambdaExpression());

      // The selector's lambda is built a second time for the call argument. Both builds come from
      // the same selector after its instance type has been set.
      return ExecImmediateQueryAsync(projectionSelector.ProjectionType, source, method, projectionSelector.ToLambdaExpression(), userCallback, userState);
    }

    /// <summary>
    /// Invokes a transform function on each element of a generic sequence and returns the sum of the resulting values.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> of Int32 values to calculate the sum of.</param>
    /// <param name="projection">Provides the projection as an expression.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TResult> Sum<TSource, TResult>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, TResult>> projection, Action<EntityScalarQueryOperation<TResult>> userCallback = null, Object userState = null) {
      // The projection both resolves the overload and becomes the call argument, so its TResult
      // must be one of the numeric types that Sum accepts.
      var method = GetNumericQueryableMethodByName((EntityQuery) source, "Sum", projection);
      return ExecImmediateQueryAsync<TResult>(source, method, projection, userCallback, userState);

    }



    /// <summary>
    /// Computes the average of a sequence of Int64 values.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to calculate the average of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Average(this IEntityScalarQuery source, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      // Average, like Sum, is resolved from the source's element type among the per-type numeric
      // overloads.
      var method = GetNumericQueryableMethodByName((EntityQuery) source, "Average");
      return ExecImmediateQueryAsync(method.ReturnType, source, method, null, userCallback, userState);

    }

    /// <summary>
    /// Computes the average of a sequence of Int64 values.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to calculate the average of.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TSource> Average<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<TSource>> userCallback = null, Object userState = null) {
      var method = GetNumericQueryableMethodByName((EntityQuery) source, "Average");

      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Computes the average of a sequence of Int64 values.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to calculate the average of.</param>
    /// <param name="projectionSelector">Provides the projection.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation Average(this IEntityScalarQuery source, IProjectionSelector projectionSelector, Action<EntityScalarQueryOperation> userCallback = null, Object userState = null) {
      projectionSelector = UpdateIfNeeded(projectionSelector, source.ElementType);
      // The lambda's numeric return type selects the Average overload, in the same way as for Sum.
      var method = GetNumericQueryableMethodByName((EntityQuery)source, "Average", projectionSelector.ToLambdaExpression());
      return ExecImmediateQueryAsync(method.ReturnType, source, method, projectionSelector.ToLambdaExpression(), userCallback, userState);
    }

    /// <summary>
    /// Computes the average of a sequence of Int64 values.
    /// </summary>
    /// <param name="source">An <see cref="IQueryable"/> to calculate the average of.</param>
    /// <param name="projection">Provides the projection as an expression.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation"/> </returns>
    public static EntityScalarQueryOperation<TResult> Average<TSource, TResult>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, TResult>> projection, Action<EntityScalarQueryOperation<TResult>> userCallback = null, Object userState = null) {
      // The projection determines the overload through its return type and is then passed as the
      // selector argument.
      var method = GetNumericQueryableMethodByName((EntityQuery) source, "Average", projection);
      return ExecImmediateQueryAsync(source, method, projection, userCallback, userState);
    }

    /// <summary>
    /// Determines whether any element of a sequence satisfies a condition.
    /// </summary>
    /// <param name="source">IQueryable value using any.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation<bool>"/> </returns>
    public static EntityScalarQueryOperation<bool> Any(this IEntityScalarQuery source, Action<EntityScalarQueryOperation<bool>> userCallback = null, Object userState = null) {
      // Any without a predicate is true when the sequence has at least one element. The result
      // type is always bool.
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.Any(), source.ElementType);

      return ExecImmediateQueryAsync<bool>(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Determines whether any element of a sequence satisfies a condition.
    /// </summary>
    /// <param name="source">IQueryable value using any.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation<bool>"/> </returns>
    public static EntityScalarQueryOperation<bool> Any<TSource>(this IEntityScalarQuery<TSource> source, Action<EntityScalarQueryOperation<bool>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Any());

      return ExecImmediateQueryAsync(source, method, null, userCallback, userState);
    }

    /// <summary>
    /// Determines whether any element of a sequence satisfies a condition.
    /// </summary>
    /// <param name="source">IQueryable value using any.</param>
    /// <param name="predicateDescription">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation<bool>"/> </returns>
    public static EntityScalarQueryOperation<bool> Any(this IEntityScalarQuery source, IPredicateDescription predicateDescription , Action<EntityScalarQueryOperation<bool>> userCallback = null, Object userState = null) {
      UpdateInstanceIfNeeded(predicateDescription, source.ElementType);

      // s1.Any() is a placeholder body that makes the example use Any's predicate overload.
      Expression<Func<IQueryable<String>, Boolean>> param = s => s.Any(s1 => s1.Any());
      var method = TypeFns.GetMethodByExample(param, source.ElementType);

      return ExecImmediateQueryAsync(source, method, predicateDescription.ToLambdaExpression(), userCallback, userState);
    }

    /// <summary>
    /// Determines whether any element of a sequence satisfies a condition.
    /// </summary>
    /// <param name="source">IQueryable value using any.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation<bool>"/> </returns>
    public static EntityScalarQueryOperation<bool> Any<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<bool>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Any(predicate));

      return ExecImmediateQueryAsync(source, method, predicate, userCallback, userState);
    }

    /// <summary>
    /// Determines whether all element of a sequence satisfies a condition.
    /// </summary>
    /// <param name="source">IQueryable value using all.</param>
    /// <param name="predicateDescription">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation<bool>"/> </returns>
    public static EntityScalarQueryOperation<bool> All(this IEntityScalarQuery source, IPredicateDescription predicateDescription, Action<EntityScalarQueryOperation<bool>> userCallback = null, Object userState = null) {
      UpdateInstanceIfNeeded(predicateDescription, source.ElementType);

      // All has only a predicate form. An empty sequence yields true.
      Expression<Func<IQueryable<String>, Boolean>> param = s => s.All(s1 => s1.Any());
      var method = TypeFns.GetMethodByExample(param, source.ElementType);

      return ExecImmediateQueryAsync(source, method, predicateDescription.ToLambdaExpression(), userCallback, userState);
    }

    /// <summary>
    /// Determines whether all elements of a sequence satisfy a condition.
    /// </summary>
    /// <param name="source">IQueryable value using all.</param>
    /// <param name="predicate">The predicate used to test.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation<bool>"/> </returns>
    public static EntityScalarQueryOperation<bool> All<TSource>(this IEntityScalarQuery<TSource> source, Expression<Func<TSource, bool>> predicate, Action<EntityScalarQueryOperation<bool>> userCallback = null, Object userState = null) {
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.All(predicate));

      return ExecImmediateQueryAsync(source, method, predicate, userCallback, userState);
    }

    /// <summary>
    /// Determines whether an IQueryable contains an item.
    /// </summary>
    /// <param name="source">IQueryable value using Contains.</param>
    /// <param name="item">The item to check for.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation<bool>"/> </returns>
    public static EntityScalarQueryOperation<bool> Contains(this IEntityScalarQuery source, Object item, Action<EntityScalarQueryOperation<bool>> userCallback = null, Object userState = null) {
      // The empty string is only a sample argument that picks Contains(IQueryable<T>, T). The item
      // supplied later replaces it.
      var method = TypeFns.GetMethodByExample((IQueryable<String> s) => s.Contains(""), source.ElementType);

      // The constant is typed as the element type so that the call build accepts it. An item that
      // is not assignable to that type throws ArgumentException. A null item is accepted only for
      // reference or nullable element types.
      return ExecImmediateQueryAsync<bool>(source, method, Expression.Constant(item, source.ElementType), userCallback, userState);
    }

    /// <summary>
    /// Determines whether an IQueryable contains an item.
    /// </summary>
    /// <param name="source">IQueryable value using Contains.</param>
    /// <param name="item">The item to check for.</param>
    /// <param name="userCallback">Called when the First operation is complete.</param>
    /// <param name="userState">Object included as property on operation returned from method; not otherwise used by Breeze</param>
    /// <returns>An <see cref="EntityScalarQueryOperation<bool>"/> </returns>
    public static EntityScalarQueryOperation<bool> Contains<TSource>(this IEntityScalarQuery<TSource> source, TSource item, Action<EntityScalarQueryOperation<bool>> userCallback = null, Object userState = null) {
      // The captured item only serves the example lambda. It is passed separately below as the
      // constant that is actually compared.
      var method = TypeFns.GetMethodByExample((IQueryable<TSource> s) => s.Contains(item));

      // The constant is typed as TSource, so a null item or a nullable value still matches the
      // parameter type when the call is built.
      return ExecImmediateQueryAsync(source, method, Expression.Constant(item, typeof(TSource)), userCallback, userState);

    }


    /// <summary>
    /// Untyped core path. The caller supplies resultType because it is not known at compile time:
    /// the element type for First, Single, Min and similar, the projection type for projected
    /// Min, Max and Sum, or the method's return type for Average. The cast to EntityQuery throws
    /// InvalidCastException for any IEntityQuery that does not derive from EntityQuery. Execution
    /// goes to the query's own manager, or to the default manager when it has none.
    /// </summary>
    private static EntityScalarQueryOperation ExecImmediateQueryAsync(Type resultType, IEntityQuery source, MethodInfo method, Expression nextExpr, Action<EntityScalarQueryOperation> userCallback, Object userState) {

      var query = BuildImmediateQuery(resultType, (EntityQuery) source, method, nextExpr);
      return GetEntityManager(source).ExecuteQueryForObjectAsync(query, userCallback, userState);
    }

    /// <summary>
    /// Typed core path. TResult fixes the result type, so no Type argument is needed. Untyped
    /// sources also use this path when the result type does not depend on the element type: int for
    /// Count, bool for Any, All and Contains.
    /// </summary>
    private static EntityScalarQueryOperation<TResult> ExecImmediateQueryAsync<TResult>(IEntityQuery source, MethodInfo method, Expression nextExpr, Action<EntityScalarQueryOperation<TResult>> userCallback, Object userState) {
      var query = BuildImmediateQuery<TResult>((EntityQuery) source, method, nextExpr);

      return GetEntityManager(source).ExecuteQueryForObjectAsync(query, userCallback, userState);
    }


    /// <summary>
    /// Typed wrapper over the untyped builder. The cast cannot fail for the type built there,
    /// because that builder always constructs EntityScalarQuery&lt;TResult&gt; for typeof(TResult).
    /// </summary>
    private static IEntityScalarQuery<TResult> BuildImmediateQuery<TResult>(EntityQuery baseQuery, MethodInfo method, Expression nextExpr = null) {
      return (IEntityScalarQuery<TResult>) BuildImmediateQuery(typeof(TResult), baseQuery, method, nextExpr);
    }

    /// <summary>
    /// Builds the scalar query. Expression.Call checks argument types against the method's
    /// parameters, so a predicate or projection whose parameter type differs from the source
    /// element type fails here with ArgumentException, before anything is sent. The base query
    /// becomes a constructor argument of the new query, so the new query keeps a reference to it.
    /// </summary>
    private static IEntityScalarQuery BuildImmediateQuery(Type resultType, EntityQuery baseQuery, MethodInfo method, Expression nextExpr = null) {
      MethodCallExpression methodCallExpression;
      // A null nextExpr means a parameterless operator such as First() or Count(), so only the
      // source expression is passed. Otherwise the predicate, projection or constant goes in as
      // the second argument. The argument count must match the overload chosen by the caller: a
      // one-parameter method given a nextExpr, or a two-parameter method given none, throws.
      if (nextExpr == null) {
        methodCallExpression = Expression.Call(method, baseQuery.Expression);
      } else {
        methodCallExpression = Expression.Call(method, baseQuery.Expression, nextExpr);
      }

      var entityQueryType = typeof(EntityScalarQuery<>);
      var tArgs = new[] { resultType };
      // Closes EntityScalarQuery<> over resultType by reflection, since resultType is only a Type
      // value here. The constructor receives the call expression and the base query, in that
      // order.
      var resultQuery = (IEntityScalarQuery) TypeFns.ConstructGenericInstance(entityQueryType, tArgs, methodCallExpression, baseQuery);
      return resultQuery;
    }

    /// <summary>
    /// Sum and Average have one overload per numeric type (int, long, double, decimal, their
    /// nullable forms and so on). An example lambda would fix a single one, so the overload is
    /// instead resolved by name from the actual argument types. With no lambda, the non-generic
    /// overloads are searched with no type arguments; for example, a source of
    /// IQueryable&lt;decimal&gt; resolves to Sum(IQueryable&lt;decimal&gt;). With a lambda, the
    /// generic selector overloads are searched with the element type as the single type argument,
    /// and the lambda's return type picks among them. If no overload fits, such as Sum over
    /// strings, Expression.Call throws InvalidOperationException.
    /// </summary>
    private static MethodInfo GetNumericQueryableMethodByName(EntityQuery source, string methodName, LambdaExpression lambda = null) {
      MethodCallExpression methodCallExpression;

      if (lambda == null) {
        methodCallExpression = Expression.Call(typeof(Queryable), methodName, Type.EmptyTypes,
                                              new Expression[] {source.Expression});
      } else {
        var tArgs = new[] { source.ElementType };
        methodCallExpression = Expression.Call(typeof(Queryable), methodName, tArgs,
                                              new Expression[] {source.Expression, lambda});
      }

      // Only the resolved MethodInfo is kept. The call expression built here is discarded, and the
      // caller builds a fresh call from this method.
      return (methodCallExpression.Method);
    }

    /// <summary>
    /// A query not bound to a manager runs through EntityManager.DefaultManager, so unbound queries
    /// share that single manager.
    /// </summary>
    private static EntityManager GetEntityManager(IEntityQuery query) {
      var em = query.EntityManager;
      return em == null ? EntityManager.DefaultManager : em;
    }

    /// <summary>
    /// The obsolete sort selector is converted first, so that the instance type is set on the
    /// selector that is actually returned and used.
    /// </summary>
    private static ISortSelector UpdateIfNeeded(ISortSelector selector, Type instanceType) {
      var obs = selector as PropertySortSelector;
      if (obs != null) {
        selector = obs.ToNonObsoleteSortSelector();
      }
      UpdateInstanceIfNeeded(selector, instanceType);
      return selector;
    }

    /// <summary>
    /// The obsolete projection selector is converted before the instance type is set. Reversing the
    /// order would set the type on the discarded object. Callers must use the returned selector,
    /// not their original argument.
    /// </summary>
    private static IProjectionSelector UpdateIfNeeded(IProjectionSelector selector, Type instanceType) {
      var obs = selector as PropertyProjectionSelector;
      if (obs != null) {
        selector = obs.ToNonObsoleteProjectionSelector();
      }
      UpdateInstanceIfNeeded(selector, instanceType);
      return selector;
    }

    /// <summary>
    /// Fills in the instance type only when it is still null, so a selector or predicate built with
    /// an explicit type keeps it. The argument must implement IHasLazyInstanceType; anything else
    /// throws InvalidCastException. A null argument throws as soon as InstanceType is read.
    /// </summary>
    private static void UpdateInstanceIfNeeded(Object itemWithInstanceType, Type instanceType) {
      var sel = (IHasLazyInstanceType) itemWithInstanceType;
      if (sel.InstanceType == null) {
        sel.SetInstanceType(instanceType);
      }
    }

  }

}
