using System;

namespace FensaFen.Core {
  /// <summary>
  /// Used to distinquish before set from after set, before get from after get, etc.
  /// </summary>
  public enum PropertyInterceptorTiming {
    /// <summary>
    /// Starts at 1, so 0 matches neither member. The PropertyInterceptorMode values equal
    /// (direction - 1) * 2 + timing with PropertyDirection: Set (2) and After (2) give 4, AfterSet.
    /// </summary>
    Before = 1,
    After = 2,
  }

  /// <summary>
  /// Used to describe what is being intercepted, ie a set to an entity, a get from an entity, 
  /// a query to the database ...
  /// </summary>
  public enum PropertyInterceptorMode {
    /// <summary>
    /// Interceptor is called before a 'get'
    /// </summary>
    BeforeGet = 1,
    /// <summary>
    /// Interceptor is called after a 'get'
    /// </summary>
    AfterGet = 2,
    /// <summary>
    /// Interceptor is called before a 'set'
    /// </summary>
    BeforeSet = 3,
    /// <summary>
    /// Interceptor is called after a 'set'
    /// </summary>
    AfterSet = 4,
  }

  /// <summary>
  /// Encapsulates the information that is passed to a property interceptor.
  /// </summary>
  public interface IPropertyInterceptorArgs {
    /// <summary>
    /// The item (usualy an entity) that is being intercepted.
    /// </summary>
    object Instance { get; }

    /// <summary>
    /// The value of the item's property after a 'get' or before a 'set'.
    /// </summary>
    object Value { get; set; }

    /// <summary>
    /// Set to true inside the 'Before' interceptor to cancel whatever is being intercepted.
    /// </summary>
    bool Cancel { get; set; }

    /// <summary>
    /// Arbitrary data that you may supply to help in logical operations.
    /// </summary>
    object Tag { get; set; }

    /// <summary>
    /// A delegate that you may supply which handles any exceptions that occur during the interception
    /// method.
    /// </summary>
    Action<Exception> ExceptionAction { get; set; }

    /// <summary>
    /// Optional context - typically a EntityQueryInterceptionContext or an EntityQueryBuilder.
    /// </summary>
    object Context { get; }

  }

  /// <summary>
  /// Type-safe version of <see cref="IPropertyInterceptorArgs"/>.
  /// </summary>
  public interface IPropertyInterceptorArgs<TInstance, TValue> : IPropertyInterceptorArgs {
    /// <summary>
    /// The item (usualy an entity) that is being intercepted.
    /// </summary>
    new TInstance Instance { get; }

    /// <summary>
    /// The value of the item's property after a 'get' or before a 'set'.
    /// </summary>
    new TValue Value { get; set; }

  }
}
