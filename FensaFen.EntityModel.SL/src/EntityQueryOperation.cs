using System.Collections;
using System.Collections.Generic;
using System;
namespace FensaFen.EntityModel {

  /// <summary>
  /// Encapsulates the eventual result and actions performed by 
  /// an asynchronous query represented by an IEntityQuery.
  /// Used when the results are to be returned as a non-generic IEnumerable.
  /// </summary>
  /// <example>
  /// <code language="CS">
  /// var query = new EntityQuery&lt;Order&gt;();
  /// var op = em1.ExecuteQueryAsync(query, delegate(EntityQueryOperation q) {
  ///               var newResults = q.Results;
  ///             });
  /// </code>
  /// </example>
  public class EntityQueryOperation : BaseOperation<EntityQueriedEventArgs, EntityQueryOperation> {


    /// <summary>
    /// Construct an instance with a specified query, callback and userState
    /// </summary>
    /// <param name="query">IEntityQuery identifying query to be executed asynchronously.</param>
    /// <param name="callback">Delegate to be called when asynchronous query has completed.</param>
    /// <param name="userState">Optional value that can be used to distinguish this query from others.</param>
    public EntityQueryOperation(IEntityQuery query, object userState, Action<EntityQueryOperation> callback)
      : this(callback, new EntityQueriedEventArgs(query, userState)) {

    }

    /// <summary>
    /// Internal constructor that takes prebuilt event args, so a test can supply its own.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal EntityQueryOperation(Action<EntityQueryOperation> callback, EntityQueriedEventArgs args)
      : base(callback, args) {

    } 

    /// <summary>
    /// Returns the IEntityQuery associated with this query operation.
    /// </summary>
    public IEntityQuery EntityQuery {
      // The query is read from the event args, so it is the same object the args were built with.
      get { return TypedEventArgs.Query; }
    }

    /// <summary>
    /// Returns the query results as an enumerable collection of query results.   
    /// To determine if this query was performed against the EntityCache reference to  
    /// the WasFetched property.   A comparison of the same entities in the before
    /// and after states can be determined by reference to the ChangedEntities property.
    /// </summary>
    public IEnumerable Results {
      // Reading Results before completion yields an empty list that fills later, and reading it
      // after an error rethrows that error.
      get { return TypedEventArgs.Results; }
    }

    internal void ForceResults(System.Collections.IEnumerable results) {
      // IsCompleted must be set before SetResults. Results fills the list on first read once
      // IsCompleted is true, so reversing the order lets that read fetch the finder's results
      // ahead of the forced ones. Not thread safe.
      TypedEventArgs.IsCompleted = true;
      
      // because IsCompleted dynamically sets the results in EntityQueriedEventArgs adding results here is 
      // ignored - hence it needs to be set first so that this doesn't get triggered.   Note this isn't 
      // thread safe, but this whole thing isn't meant to be threded, it's really only meenat for post
      // processing done for generic queries.
      TypedEventArgs.SetResults(results);  
      // The completion callback runs only after the forced results are in place.
      OnCompleted();
    }

    /// <summary>
    /// Returns a list of all entities whose before and after states are different.
    /// </summary>
    public IList<object> ChangedEntities {
      get {
        return TypedEventArgs.ChangedEntities;
      }
    }

    /// <summary>
    /// Returns whether this query operation was from the entity cache.
    /// </summary>
    public bool WasFetched {
      get {
        return TypedEventArgs.WasFetched;
      }
    }

    /// <summary>
    /// Returns the fetch strategy for this query operation.
    /// </summary>
    public FetchStrategy ResolvedFetchStrategy {
      get {
        return TypedEventArgs.ResolvedFetchStrategy;
      }
    }

  }

  /// <summary>
  /// Encapsulates the eventual result and actions performed by 
  /// an asynchronous query represented by an IEntityQuery&lt;T&gt;.
  /// </summary>
  /// <example>
  /// <code language="CS">
  /// var query = new EntityQuery&lt;Order&gt;();
  /// var op = em1.ExecuteQueryAsync(query, delegate(EntityQueryOperation&lt;Order&gt; q) {
  ///               var newResults = q.Results;   // returns query results as an IEnumerable&lt;Order&gt;
  ///             });
  /// </code>
  /// </example>
  public class EntityQueryOperation<T> : BaseOperation<EntityQueriedEventArgs<T>, EntityQueryOperation<T>> {

    /// <summary>
    /// Construct an instance with a specified query, callback and userState
    /// </summary>
    /// <param name="query">IEntityQuery&lt;T&gt; identifying query to be executed asynchronously.</param>
    /// <param name="callback">Delegate to be called when asynchronous query has completed.</param>
    /// <param name="userState">Optional value that can be used to distinguish this query from others.</param>
    public EntityQueryOperation(IEntityQuery<T> query, object userState, Action<EntityQueryOperation<T>> callback)
      : this(callback, new EntityQueriedEventArgs<T>(query, userState)) {
    }

    /// <summary>
    /// Internal constructor that takes prebuilt event args, so a test can supply its own.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal EntityQueryOperation(Action<EntityQueryOperation<T>> callback, EntityQueriedEventArgs<T> args)
      : base(callback, args) {

    } 

    /// <summary>
    /// Returns the IEntityQuery associated with this query operation.
    /// </summary>
    public IEntityQuery<T> EntityQuery {
      get { return TypedEventArgs.Query; }
    }

    /// <summary>
    /// Returns the query results as an enumerable collection of query results. 
    /// To determine if this query was performed against the EntityCache reference to  
    /// the WasFetched property.   A comparison of the same entities in the before
    /// and after states can be determined by reference to the ChangedEntities property.
    /// </summary>
    public IEnumerable<T> Results {
      // Results arrive lazily, typed as T, with the same empty-until-completed rule as the untyped
      // operation.
      get { return TypedEventArgs.Results; }
    }

    /// <summary>
    /// Returns a list of all entities whose before and after states are different.
    /// </summary>
    public IList<object> ChangedEntities {
      get {
        return TypedEventArgs.ChangedEntities;
      }
    }

    /// <summary>
    /// Returns whether this query operation was from the entity cache.
    /// </summary>
    public bool WasFetched {
      get {
        return TypedEventArgs.WasFetched;
      }
    }

    /// <summary>
    /// Returns the fetch strategy for this query operation.
    /// </summary>
    public FetchStrategy ResolvedFetchStrategy {
      get {
        return TypedEventArgs.ResolvedFetchStrategy;
      }
    }

  }
}
